/*
 * Tells a first load of data apart from a reload.
 */
namespace FENDANIA.Client.Core
{
    public enum LoadDataMode
    {
        Initial,
        Reload
    }
}
