/*
 * Declares key-value settings storage whose set and get each report success as a bool.
 */
namespace Dalvetra.Interfaces
{
    public interface IAppData
    {
        bool SetSettings(string key, string value);
        bool GetSettings(string key, out string value);
    }
}
