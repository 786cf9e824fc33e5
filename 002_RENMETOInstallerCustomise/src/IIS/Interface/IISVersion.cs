/*
 * Lists the IIS releases a manager can target; Unknown comes first, so it is the default value.
 */
namespace RENMETO.Installer.Customise.IIS.Interface
{
    public enum IISVersion
    {
        Unknown,
        V5,
        V6,
        V7,
        V8,
        V8_5,
        V10
    }
}
