/*
 * Presents one machine for display. Assigning Machine copies its fields into notifying properties,
 * sets two percentages and the time since the status last changed, and for a favourite reloads the
 * hourly speeds at most about once per clock minute. HourlySpeeds always loads the hour scale,
 * while GraphSpeeds loads whichever scale is selected. Each loader fetches speeds, applies
 * SimpleMovingAverage, and copies them into an ObservableCollection; errors are logged and
 * rethrown. Changing the graph scale is accepted only after GraphSpeeds has completed.
 */
using Pulse.Models;
using Pulse.ViewModels.Graphing;
using Pulse.ViewModels.Types;
using Pulse.Web;
using Syncfusion.XForms.Buttons;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Threading.Tasks;
using System.Windows.Input;
using Syncfusion.DataSource.Extensions;
using Xamarin.Forms;
using Pulse.ViewModels.Base;

namespace Pulse.ViewModels
{
    public class MachineViewModel : BaseViewModel
    {
        #region Constructors

        /// <summary>
        /// Leaves HourlySpeeds, GraphSpeeds, ToggleFavouriteCommand and GraphScales null.
        /// </summary>
        public MachineViewModel() { }
        /// <summary>
        /// Neither loader starts here, because updateNow is left false. Both loaders are created
        /// before Machine is assigned: the setter may call HourlySpeeds.Update, and the lambdas
        /// read Machine only when they run.
        /// </summary>
        public MachineViewModel(IMachine machine)
        {
            // HourlySpeeds...
            HourlySpeeds = new NotifyTaskCompletion<ObservableCollection<MachineSpeed>>(() => GetSpeeds(Machine.Id, GraphScale.Hour));

            // GraphSpeeds...
            GraphSpeeds = new NotifyTaskCompletion<ObservableCollection<MachineSpeed>>(() => GetSpeeds());
            GraphSpeeds.PropertyChanged += GraphSpeeds_PropertyChanged;

            // Sends the inverse of the current Favourite; the local Favourite changes only when a
            // new Machine snapshot is assigned.
            ToggleFavouriteCommand = new Command(async () =>
            {
                await Api.Machines.UpdateMachine(_machine.Id, is_favourite: !Favourite);
            });

            Machine = machine;

            GraphScales = new List<SfSegmentItem>();

            // Adds one segment per GraphScale name, in the order Enum.GetNames returns them.
            Enum.GetNames(typeof(GraphScale)).ForEach(x =>
            {
                GraphScales.Add(new SfSegmentItem() { Text = x });
            });
        }

        #endregion

        private IMachine _machine;

        public IMachine Machine
        {
            get => _machine;
            internal set
            {
                _machine = value;
                Name = value.Name;
                Group = value.Group;
                Favourite = value.Favourite;
                Status = value.Status;
                StatusCaption = value.StatusCaption;
                StatusColour = value.StatusColour;
                CurrentSpeed = value.CurrentSpeed;
                ExpectedSpeed = value.ExpectedSpeed;
                MaximumSpeed = value.MaximumSpeed;
                HasSpeed = value.HasSpeed;
                // Measured against the local clock at assignment, so the value stays fixed until
                // the next snapshot arrives.
                TimeSinceStatusLastChanged = DateTime.Now - value.StatusLastChanged;

                Percentage.SetValues(CurrentSpeed, ExpectedSpeed);
                MaximumPercentage.SetValues(MaximumSpeed, ExpectedSpeed);

                JobId = value.JobId;
                JobIdCaption = value.JobIdCaption;
                JobDescription = value.JobDescription;
                JobDescriptionCaption = value.JobDescriptionCaption;
                JobQuantity = value.JobQuantity;
                JobQuantityCaption = value.JobQuantityCaption;
                JobOperator = value.JobOperator;
                JobOperatorCaption = value.JobOperatorCaption;
                JobAdjuster = value.JobAdjuster;
                JobAdjusterCaption = value.JobAdjusterCaption;

                // The reload happens when the minute of the clock, read five seconds late, differs
                // from the one stored last time. For example, after an update at 10:04:58 (stored
                // as 10:04:53), a snapshot at 10:05:03 reads 10:04:58, minute 4, and does nothing;
                // one at 10:05:06 reads 10:05:01, minute 5, and reloads. The date bounds are
                // renotified at the same time so graph axes are re-read.
                if (Favourite && _machineLastUpdated.Minute != DateTime.Now.AddSeconds(-_machineLastUpdatedLagInSeconds).Minute)
                {
                    HourlySpeeds.Update();
                    OnPropertyChanged(nameof(GraphMinimumDate));
                    OnPropertyChanged(nameof(GraphMaximumDate));
                }
                // Stored on every assignment, favourite or not, so the next comparison is always
                // against the latest snapshot.
                _machineLastUpdated = DateTime.Now.AddSeconds(-_machineLastUpdatedLagInSeconds);
            }
        }

        private string _name = string.Empty;
        public string Name { get => _name; private set => SetProperty(ref _name, value); }

        private bool _favourite;
        public bool Favourite { get => _favourite; private set => SetProperty(ref _favourite, value); }
        public ICommand ToggleFavouriteCommand { get; private set; }

        private string _group = string.Empty;
        public string Group { get => _group; private set => SetProperty(ref _group, value); }

        private string _status = string.Empty;
        public string Status { get => _status; private set => SetProperty(ref _status, value); }

        private string _statusCaption = string.Empty;
        public string StatusCaption { get => _statusCaption; private set => SetProperty(ref _statusCaption, value); }

        private string _statusColour = string.Empty;
        public string StatusColour { get => _statusColour; private set => SetProperty(ref _statusColour, value); }

        private int _currentSpeed;
        public int CurrentSpeed { get => _currentSpeed; private set => SetProperty(ref _currentSpeed, value); }

        private int _expectedSpeed;
        public int ExpectedSpeed { get => _expectedSpeed; private set => SetProperty(ref _expectedSpeed, value); }

        private int _maximumSpeed;
        public int MaximumSpeed { get => _maximumSpeed; private set => SetProperty(ref _maximumSpeed, value); }

        /// <summary>
        /// Starts true, so the speed display is shown before any machine has been assigned.
        /// </summary>
        private bool _hasSpeed = true;
        public bool HasSpeed { get => _hasSpeed; private set => SetProperty(ref _hasSpeed, value); }


        /// <summary>
        /// Starting two minutes back puts its minute one or two away from the lagged clock, so the
        /// first favourite assignment always reloads.
        /// </summary>
        private DateTime _machineLastUpdated = DateTime.Now.AddMinutes(-2);
        private const int _machineLastUpdatedLagInSeconds = 5;

        public Percentage Percentage { get; } = new Percentage();
        public Percentage MaximumPercentage { get; } = new Percentage();

        private TimeSpan _timeSinceStatusLastChanged = TimeSpan.Zero;
        public TimeSpan TimeSinceStatusLastChanged
        {
            get => _timeSinceStatusLastChanged;
            private set => SetProperty(ref _timeSinceStatusLastChanged, value);
        }

        private string _jobId = string.Empty;
        public string JobId { get => _jobId; private set => SetProperty(ref _jobId, value); }

        private string _jobIdCaption = string.Empty;
        public string JobIdCaption { get => _jobIdCaption; private set => SetProperty(ref _jobIdCaption, value); }

        private string _jobDescription = string.Empty;
        public string JobDescription { get => _jobDescription; private set => SetProperty(ref _jobDescription, value); }

        private string _jobDescriptionCaption = string.Empty;
        public string JobDescriptionCaption { get => _jobDescriptionCaption; private set => SetProperty(ref _jobDescriptionCaption, value); }

        private int? _jobQuantity;
        public int? JobQuantity { get => _jobQuantity; private set => SetProperty(ref _jobQuantity, value); }

        private string _jobQuantityCaption = string.Empty;
        public string JobQuantityCaption { get => _jobQuantityCaption; private set => SetProperty(ref _jobQuantityCaption, value); }

        private string _jobOperator = string.Empty;
        public string JobOperator { get => _jobOperator; private set => SetProperty(ref _jobOperator, value); }

        private string _jobOperatorCaption = string.Empty;
        public string JobOperatorCaption { get => _jobOperatorCaption; private set => SetProperty(ref _jobOperatorCaption, value); }

        private string _jobAdjuster = string.Empty;
        public string JobAdjuster { get => _jobAdjuster; private set => SetProperty(ref _jobAdjuster, value); }

        private string _jobAdjusterCaption = string.Empty;
        public string JobAdjusterCaption { get => _jobAdjusterCaption; private set => SetProperty(ref _jobAdjusterCaption, value); }


        public List<SfSegmentItem> GraphScales { get; }

        private GraphScale _selectedGraphScale;

        /// <summary>
        /// A new scale is taken only when switching is allowed and the value differs, which starts
        /// a GraphSpeeds reload. PropertyChanged is raised in every case, so a bound control
        /// reverts to the held scale when the change is refused. CanSwitchGraphScale starts false,
        /// so no switch is accepted until GraphSpeeds has been loaded once through
        /// RefreshGraphSpeeds.
        /// </summary>
        public GraphScale SelectedGraphScale
        {
            get => _selectedGraphScale;
            set
            {
                if (CanSwitchGraphScale)
                {
                    if (_selectedGraphScale != value)
                    {
                        _selectedGraphScale = value;
                        RefreshGraphSpeeds();
                    }
                }
                OnPropertyChanged(nameof(SelectedGraphScale));
            }
        }

        public bool _canSwitchGraphScale;
        public bool CanSwitchGraphScale { get => _canSwitchGraphScale; private set => SetProperty(ref _canSwitchGraphScale, value); }

        /// <summary>
        /// NotifyTaskCompletion raises IsCompleted both when a fetch starts and when it ends, so
        /// switching is disabled for the duration of each fetch.
        /// </summary>
        private void GraphSpeeds_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "IsCompleted")
            {
                CanSwitchGraphScale = GraphSpeeds.IsCompleted;
            }
        }


        public NotifyTaskCompletion<ObservableCollection<MachineSpeed>> HourlySpeeds { get; private set; }
        public NotifyTaskCompletion<ObservableCollection<MachineSpeed>> GraphSpeeds { get; private set; }

        /// <summary>
        /// The exception is rethrown after logging so the wrapping task faults and
        /// NotifyTaskCompletion can expose its message. Speeds are copied into the new collection
        /// in the order the API returned them.
        /// </summary>
        private async Task<ObservableCollection<MachineSpeed>> GetSpeeds(int machineId, GraphScale graphScale)
        {
            try
            {
                ObservableCollection<MachineSpeed> speeds = new ObservableCollection<MachineSpeed>();
                var mostRecentSpeeds = await Api.Machines.Speeds.GetSpeeds(machineId, graphScale);

                SimpleMovingAverage.Calculate(mostRecentSpeeds, graphScale);

                mostRecentSpeeds.ForEach(m =>
                {
                    speeds.Add(m);
                });

                return speeds;
            }
            catch (Exception ex)
            {
                MsAppCenter.TrackError(ex);
                throw;
            }
        }

        /// <summary>
        /// Reads SelectedGraphScale each time it runs, so an Update after a scale change fetches
        /// the new scale.
        /// </summary>
        private async Task<ObservableCollection<MachineSpeed>> GetSpeeds()
        {
            return await GetSpeeds(Machine.Id, SelectedGraphScale);
        }

        public void RefreshGraphSpeeds()
        {
            GraphSpeeds.Update();
        }

        /// <summary>
        /// Only the seconds are removed; milliseconds remain. At 14:37:42.5 this gives 13:37:00.5,
        /// and GraphMaximumDate gives 14:36:00.5.
        /// </summary>
        public DateTime GraphMinimumDate
        {
            get
            {
                DateTime dateToRemoveSeconds = DateTime.Now;
                DateTime now = dateToRemoveSeconds.AddSeconds(-dateToRemoveSeconds.Second);

                return now.AddMinutes(-60);
            }
        }

        public DateTime GraphMaximumDate
        {
            get
            {
                DateTime dateToRemoveSeconds = DateTime.Now;
                DateTime now = dateToRemoveSeconds.AddSeconds(-dateToRemoveSeconds.Second);

                return now.AddMinutes(-1);
            }
        }
    }
}
