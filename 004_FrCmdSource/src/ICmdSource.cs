/*
 * Contract for a command source with Start, Stop and CmdWatcher, whose signature fits a
 * System.Timers.Timer Elapsed handler.
 */
using System.Timers;

namespace FrCmdSource
{
    public interface ICmdSource
    {
        void Start();
        void CmdWatcher(object source, ElapsedEventArgs e);
        void Stop();
    }
}
