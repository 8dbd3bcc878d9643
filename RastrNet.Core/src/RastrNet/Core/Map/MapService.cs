/*
 * Four service choices where Default is zero, so an unset value reads as Default.
 */
namespace RastrNet.Core.Map
{
    public enum MapService
    {
        Default,
        Alternative,
        Primary,
        Secondary
    }
}
