/*
 * Output target for script messages, written through Print.
 */
namespace FTPRushCore.Scripts
{
    public interface ITerminalConsole
    {
        void Print(string msg);
    }
}
