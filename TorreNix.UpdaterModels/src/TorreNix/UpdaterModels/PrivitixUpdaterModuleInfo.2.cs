/*
 * Holds the state of one module's row in the update list for data binding. SkipUpdateAllowed,
 * SkipUpdate, OverrideSNumbers, OverrideVersion and HardwareOverride raise PropertyChanged when
 * assigned. The auto-properties and the Firmwares setter raise nothing. The computed members
 * (image file, action description, visibility strings, selection list) are recomputed from
 * UpdaterAction, DefaultAction and UserActionEnabled on every read.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using SydeRen;

namespace TorreNix.UpdaterModels {
    public class PrivitixUpdaterModuleInfo : INotifyPropertyChanged {
        public int ModuleId { get; set; }
        public int SiliconSerialNum { get; set; }
        public string ModuleModelName { get; set; }
        public string ModuleModelNumber { get; set; }

        public string HardwareRevision { get; set; }
        public string SoftwareVersion { get; set; }
        public string NewSoftwareVersion { get; set; }

        private bool _skipUpdateAllowed;
        /// <summary>
        /// Raises PropertyChanged on every assignment, even when the value does not change.
        /// SkipUpdate and HardwareOverride below behave the same way.
        /// </summary>
        public bool SkipUpdateAllowed {
            get { return _skipUpdateAllowed; }
            set {
                _skipUpdateAllowed = value;
                OnPropertyChanged("SkipUpdateAllowed");
            }
        }

        private bool _skipUpdate;
        public bool SkipUpdate {
            get { return _skipUpdate; }
            set {
                _skipUpdate = value;
                OnPropertyChanged("SkipUpdate");
            }
        }

        /// <summary>
        /// Starts as a one-item list holding "None", so a new instance never exposes an empty list.
        /// Replacing the whole list raises PropertyChanged; adding to or removing from the existing
        /// list does not.
        /// </summary>
        private List<string> _overrideSNumbers = new List<string>() { "None" };
        public List<string> OverrideSNumbers {
            get { return _overrideSNumbers; }
            set {
                _overrideSNumbers = value;
                OnPropertyChanged("OverrideSNumbers");
            }
        }

        private string _overrideVersion;
        public string OverrideVersion {
            // Reads of null or an empty string come back as "None", so bindings never see null.
            // For example, after setting "" the getter returns "None".
            get { return string.IsNullOrEmpty(_overrideVersion) ? "None" : _overrideVersion; }
            // SetField compares against the raw stored value, so assigning "" a second time raises
            // no event.
            set { SetField(ref _overrideVersion, value); }
        }

        public bool HardwareOverrideAllowed { get; set; }
        private bool _hardwareOverride;
        public bool HardwareOverride {
            get { return _hardwareOverride; }
            set {
                _hardwareOverride = value;
                OnPropertyChanged("HardwareOverride");
            }
        }

        private ObservableCollection<PrivitixFirmware> _firmwares;
        /// <summary>
        /// Has a plain setter, so replacing the collection raises no PropertyChanged.
        /// </summary>
        public ObservableCollection<PrivitixFirmware> Firmwares {
            get { return _firmwares; }
            set { _firmwares = value; }
        }
        public UpdaterActionEnum UpdaterAction { get; set; }
        public UpdaterActionEnum DefaultAction { get; set; }

        /// <summary>
        /// Resolved through PrivitixUpdaterModule's static helper from the current UpdaterAction on
        /// each read.
        /// </summary>
        public string UpdaterActionImageFile => PrivitixUpdaterModule.GetEnumerationAttribute(UpdaterAction);

        /// <summary>
        /// Built on each read from both the current and the default action, so it shows the change
        /// between them.
        /// </summary>
        public string ActionDescription {
            get {
                return PrivitixUpdaterModule.GetActionDescription(UpdaterAction, DefaultAction);
            }
        }

        /// <summary>
        /// A public field rather than a property; the two visibility strings below are derived from
        /// it whenever they are read.
        /// </summary>
        public bool UserActionEnabled;
        public string UserActionVisibility { get { if (UserActionEnabled == false) return "Collapsed"; else return "Visible"; } }
        public string UserActionInvisibility { get { if (UserActionEnabled == false) return "Visible"; else return "Collapsed"; } }
        public List<string> UserActionSelections {
            get {
                List<string> selections = new List<string>();
                // The range test uses the numeric order of UpdaterActionEnum members. Any action
                // declared from Action_SAMEVERSION through Action_CHANGE offers "Skip Update",
                // Action_SKIP offers "Update Module", and any other action offers neither.
                if (((UpdaterAction >= UpdaterActionEnum.Action_SAMEVERSION) && (UpdaterAction <= UpdaterActionEnum.Action_CHANGE))) {
                    selections.Add("Skip Update");
                }
                else if (UpdaterAction == UpdaterActionEnum.Action_SKIP) {
                    selections.Add("Update Module");
                }

                // Added in every case, so the list always has one or two entries, with "Select
                // Firmware" last.
                selections.Add("Select Firmware");

                return selections;
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null) {
            this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Uses the type's default equality comparer. It returns false and raises nothing when the
        /// value is unchanged; otherwise it stores the value and notifies under the caller's member
        /// name.
        /// </summary>
        protected bool SetField<T>(ref T field, T value, [CallerMemberName] string propertyName = null) {
            if (EqualityComparer<T>.Default.Equals(field, value)) return false;
            field = value;
            this.OnPropertyChanged(propertyName);
            return true;
        }
    }
}
