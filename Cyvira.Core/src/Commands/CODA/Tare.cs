/*
 * Starts a CODA tare with a special command and waits until the device reports it finished.
 * StartTare polls every 500 ms and assigns each result to TareRunning, whose setter pushes it to
 * TareRunningChanges. The caller's await therefore lasts the whole tare. AbortTare sends the same
 * subcommand with argument 0.
 */
using Cyvira.Core.Devices;
using System;
using System.Linq;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Threading.Tasks;
using Cyvira.Core.Timing;

namespace Cyvira.Core.Commands.CODA
{
    public class Tare : IChange
    {
        private readonly CODADevice Device;

        #region RUNNING

        private bool tareRunning;
        private readonly Subject<bool> _TareRunning = new();

        public Tare(CODADevice device)
        {
            Device = device;
        }

        public async Task StartTare()
        {
            await Device.SpecialCommand((byte)SubCMD.START_TARE, 1);

            var cont = true;

            // The first check happens only after 500 ms.
            await Task.Delay(500);

            while (cont)
            {
                TareRunning = await CheckIsRunning();
                if (!TareRunning)
                {
                    cont = false;
                    return;
                }
                await Task.Delay(500);
            }
        }

        public async Task AbortTare()
        {
            await Device.SpecialCommand((byte)SubCMD.START_TARE, 0);
        }

        private async Task<bool> CheckIsRunning()
        {
            var response = await Device.Read(1201, 2);
            // Treats the tare as running if any value in the response equals 1.
            return (response.Select(x => x == 1).Any(x=>x));
        }

        public Changes Changes => new Changes().With<bool>(TareRunningChanges);
        public IObservable<bool> TareRunningChanges => _TareRunning;
        public bool TareRunning
        {
            get => tareRunning;
            set
            {
                tareRunning = value;
                // Emits on every assignment, including repeats of the same value.
                _TareRunning.OnNext(value);
            }
        }

        #endregion RUNNING
    }
}
