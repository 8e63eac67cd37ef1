/*
 * Enumerates two email kinds; SMTP is first, so it is the default value.
 */
namespace BraraRia
{
    public enum EmailType 
    { 
        SMTP, Graph
    }
}
