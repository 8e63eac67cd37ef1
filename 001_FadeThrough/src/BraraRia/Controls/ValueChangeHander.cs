// =====================================================================================================
// Name: ValueChangeHander.cs
// Desc: A delegate type used to handle changes to number editors.
// =====================================================================================================


namespace BraraRia
{
    namespace Controls
    {
        // =================================================================================================
        //! Used to track data value updates.
        // =================================================================================================
        public delegate void ValueChangeHandler(double value);
    }
}
