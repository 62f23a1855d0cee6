/*
 * Holds the state of one attached module for the updater's user interface: its identity, versions,
 * firmware list, override and skip options, and the chosen action. The override and skip setters
 * raise PropertyChanged through NotifyPropertyChanged, which takes the calling property's name.
 * The image file, action description, shown choices and ShowUpdateAction values are worked out
 * again on every read. They come from UpdaterAction, DefaultAction and HardwareOverrideAllowed,
 * which are plain auto-properties that raise no notification.
 */
using SydeRen;
using DraveTec;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace TorreNix.UpdaterModels
{
    /// <summary>
    /// Attribute that carries one image path string, set by the constructor and changeable later
    /// through the public setter.
    /// </summary>
    public class EnumImagePath: Attribute
    {
        public string ImagePath { get; set; }
        public EnumImagePath(string imagePath)
            : base()
        {
            ImagePath = imagePath;
        }

    }
    /// <summary>
    /// This class is for storing the description of the modules attached. 
    /// </summary>
    public class PrivitixUpdaterModuleInfo : INotifyPropertyChanged
    {
        #region  Variables
        //////////////////

        private ObservableCollection<PrivitixFirmware> _firmwares;
        private bool _hardwareOverride;
        private bool _skipUpdate;
        private bool _skipUpdateAllowed;
        private string overrideVersion;
        /// <summary>
        /// Starts with a single "None" entry, so the list is never empty unless a caller replaces
        /// it.
        /// </summary>
        private List<string> overrideSNumbers = new List<string>() { "None" };
        #endregion

        #region  Properties
        //////////////////////

        public int ModuleId { get; set; }

        public int SiliconSerialNum { get; set; }

        public string ModuleModelName { get; set; }

        public string ModuleModelNumber { get; set; }

        public string HardwareRevision { get; set; }

        public string SoftwareVersion { get; set; }

        public string NewSoftwareVersion { get; set; }

        public List<string> OverrideSNumbers
        {
            get
            {
                return overrideSNumbers;
            }
            // Only replacing the whole list raises a notification; adding to or removing from the
            // returned list raises none.
            set
            {
                overrideSNumbers = value;
                NotifyPropertyChanged();
            }
        }

        public string OverrideVersion
        {
            get
            {
                // Null and empty both read as "None", so a new instance reports "None" even though
                // the field is null.
                if (!string.IsNullOrEmpty(overrideVersion)) return overrideVersion;
                else return "None";
            }
            set
            {
                // Repeated values are ignored with no log and no notification. Assigning "None"
                // while the field is still null counts as a change, because "None" differs from
                // null.
                if (value == overrideVersion) return;
                overrideVersion = value;
                PrivitixLogger.Debug(nameof(PrivitixUpdaterModuleInfo), $"{nameof(OverrideVersion)}={overrideVersion}");
                NotifyPropertyChanged();
            }
        }

        public bool SkipUpdateAllowed
        {
            get
            {
                return _skipUpdateAllowed;
            }
            set
            {
                // Notifies on every assignment, even when the value is unchanged, unlike
                // OverrideVersion.
                _skipUpdateAllowed = value;
                NotifyPropertyChanged();
            }
        }

        public bool SkipUpdate
        {
            get
            {
                return _skipUpdate;
            }
            set
            {
                _skipUpdate = value;
                NotifyPropertyChanged();
            }
        }

        public bool HardwareOverrideAllowed { get; set; }

        public bool HardwareOverride
        {
            get
            {
                return _hardwareOverride;
            }
            set
            {
                _hardwareOverride = value;
                NotifyPropertyChanged();
            }
        }

        public ObservableCollection<PrivitixFirmware> Firmwares
        {
            get
            {
                return _firmwares;
            }

            // Swapping the collection raises no notification; only changes inside the
            // ObservableCollection raise its own CollectionChanged.
            set
            {
                _firmwares = value;
            }
        }

        public UpdaterActionEnum UpdaterAction { get; set; }

        public UpdaterActionEnum DefaultAction { get; set; }

        public string UpdaterActionImageFile
        {
            get
            {
                return PrivitixUpdaterModule.GetEnumerationAttribute(UpdaterAction, false);
            }
        }

        public string ActionDescription
        {
            get
            {
                return PrivitixUpdaterModule.GetActionDescription(this.UpdaterAction, this.DefaultAction);
            }
        }

        public bool ShowUpdateAction
        {
            get
            {
                // Tied to HardwareOverrideAllowed, so the update action is shown only when
                // hardware override is not offered.
                return !HardwareOverrideAllowed;
            }
        }

        public List<string> UserActionSelections
        {
            get
            {
                List<string> actions = new List<string>();

                // The range test uses the enum's underlying numbers, so any member declared
                // between Action_SKIP_ND and Action_SKIP_NU counts as a skip action.
                if (UpdaterAction >= UpdaterActionEnum.Action_SKIP_ND && UpdaterAction <= UpdaterActionEnum.Action_SKIP_NU)
                {
                    actions.Add("Skip Update");
                }
                else if (UpdaterAction == UpdaterActionEnum.Action_SKIP)
                {
                    actions.Add("Update Module");
                }

                // Always added last, so the list holds either one or two choices.
                actions.Add("Select Firmware");

                return actions;
            }
        }
        #endregion

        public event PropertyChangedEventHandler PropertyChanged;

        protected void NotifyPropertyChanged([CallerMemberName] string propertyName = null)
        {
            // The null-conditional call means that with no subscribers nothing is raised and no
            // exception occurs.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
