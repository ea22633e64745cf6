using Pulse.ViewModels.Base;
using Pulse.ViewModels.Types;
using Pulse.Web;
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Input;
using System.Threading.Tasks;
using Xamarin.Forms;

namespace Pulse.ViewModels
{
    public class MainViewModel : BaseViewModel
    {
        #region Constructors

        public MainViewModel()
        {
            SwitchFavouritesCommand = new Command(() => ShowFavourites = !ShowFavourites);
        }

        #endregion

        #region Properties

        /// <summary>
        /// One view model per machine, kept across refreshes so the list's bindings stay live.
        /// </summary>
        public ObservableCollection<MachineViewModel> Machines { get; } = new ObservableCollection<MachineViewModel>();

        private bool _showFavourites = true;
        public bool ShowFavourites
        {
            get => _showFavourites;
            set
            {
                // The summary is recomputed only when SetProperty reports that the value changed.
                if (SetProperty(ref _showFavourites, value))
                {
                    UpdateSpeedSummary();
                }
            }
        }

        public ICommand SwitchFavouritesCommand { get; }

        public string LoggedInUsername => Settings.Username;

        private string _speedSummary = string.Empty;

        /// <summary>
        /// The machines on show, together, as a percentage of their expected speed.
        /// </summary>
        public string SpeedSummary { get => _speedSummary; private set => SetProperty(ref _speedSummary, value); }

        private bool _hasConnectionProblem;

        /// <summary>
        /// True while the last refresh failed.
        /// </summary>
        public bool HasConnectionProblem { get => _hasConnectionProblem; private set => SetProperty(ref _hasConnectionProblem, value); }

        #endregion

        #region Methods

        private bool _refreshing;

        /// <summary>
        /// Reads the machine list from the server and updates, adds and removes machines to match.
        /// A call made while one is still running returns at once.
        /// </summary>
        public async Task Refresh()
        {
            // A call made while a refresh is awaiting the server returns at once instead of
            // running a second overlapping update.
            if (_refreshing)
                return;

            _refreshing = true;
            try
            {
                var result = await Api.Machines.GetMachines();
                // This is set before the early return, so a failed reply raises the flag while
                // Machines keeps its last contents.
                HasConnectionProblem = !result.Success;
                if (!result.Success)
                    return;

                foreach (var machine in result.Content)
                {
                    // A known Id updates its existing view model in place rather than replacing
                    // it, so bound rows and their state stay live.
                    var existing = Machines.FirstOrDefault(m => m.Machine.Id == machine.Id);
                    if (existing != null)
                    {
                        existing.Machine = machine;
                    }
                    else
                    {
                        Machines.Add(new MachineViewModel(machine));
                    }
                }
                // ToList takes a snapshot of the machines to remove first, because removing from
                // the collection while enumerating it would throw.
                foreach (var gone in Machines.Where(m => !result.Content.Any(x => x.Id == m.Machine.Id)).ToList())
                {
                    Machines.Remove(gone);
                }
                UpdateSpeedSummary();
            }
            catch (Exception ex)
            {
                // Any exception is reported and shown as a connection problem. Changes applied to
                // Machines before the throw are kept.
                HasConnectionProblem = true;
                MsAppCenter.TrackError(ex);
            }
            finally
            {
                // Runs on every path, including the early return on a failed reply, so later
                // refreshes are never blocked.
                _refreshing = false;
            }
        }

        private void UpdateSpeedSummary()
        {
            // With ShowFavourites on, only favourites count. Machines without a speed are left out
            // of both sums, so they do not affect the ratio.
            var shown = Machines.Where(m => m.HasSpeed && (m.Favourite || !ShowFavourites)).ToList();
            var summary = new Percentage();
            summary.SetValues(shown.Sum(m => m.CurrentSpeed), shown.Sum(m => m.ExpectedSpeed));
            SpeedSummary = summary.Text;
        }

        #endregion
    }
}
