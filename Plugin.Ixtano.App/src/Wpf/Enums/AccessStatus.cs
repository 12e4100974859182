/*
 * Three-valued access outcome; None is the default zero value.
 */
namespace Plugin.Ixtano.App.Wpf.Enums
{
    public enum AccessStatus
    {
        None,
        Success,
        Fail
    }
}
