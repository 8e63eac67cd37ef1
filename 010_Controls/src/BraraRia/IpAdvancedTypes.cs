/*
 * Enumerates grip handle kinds and sides; gripNone and left are each enum's default zero value.
 */
namespace BraraRia
{
    public enum GripType
    {
        gripNone,gripTL,gripT,gripTR,gripR,gripBR,gripB,gripBL,gripL,gripRTL,gripRTR,gripRBL,gripRBR,gripV0,gripV1,gripV2,gripV3,gripRV0,gripRV1,gripRV2,gripRV3, gripRS, gripAll
    }
    public enum Side { left, top, right, bottom, unknown };
}
