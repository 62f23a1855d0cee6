/*
 * Builds an UpdaterMiscModel from the given module updater and offers a list of actions that grows
 * with the access level. The selected action is kept in UpdaterMiscAction, and choosing one raises
 * the notification for the content it shows: the report text, the log text or the label list.
 * Those content properties are computed on every read, so each notification makes the view fetch
 * fresh data. The commands do no work themselves; each one raises a named notification such as
 * RptFileContent, FactoryContinue or FinishSystemUpdate for a listener to act on. After Close, the
 * text properties return empty strings and the label list is empty.
 */
using TorreNix.UpdaterModels;
using DraveTec;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Input;

namespace TorreNix.UpdaterViewModels
{
    public class UpdaterMiscViewModel : DraveTec.BaseClasses.ViewModelBase
    {
        /// <summary>
        /// Set to null by Close, after which ModuleUpdater is null as well.
        /// </summary>
        public UpdaterMiscModel UpdaterMisc;

        public ModuleUpdaterModel ModuleUpdater => UpdaterMisc?.ModuleUpdater;

        public string[] updaterMiscList;
        public string updaterMiscAction;

        /// <summary>
        /// The model method runs on every read, so each RptFileContent notification reloads the
        /// text; the result is empty when the model is gone or returns null.
        /// </summary>
        public string RptFileContent => UpdaterMisc?.RptFileContent() ?? string.Empty;

        public string LogFileContent => UpdaterMisc?.LogFileContent() ?? string.Empty;

        /// <summary>
        /// Like DisplayLog, this only raises the notification, and the binding re-reads the
        /// content.
        /// </summary>
        public void DisplayReport()
        {
            RaisePropertyChanged("RptFileContent");
        }

        public void DisplayLog()
        {
            RaisePropertyChanged("LogFileContent");
        }

        /// <summary>
        /// The default menu; factoryList is appended to it only for higher access levels.
        /// </summary>
        string[] limitedList = new string[] { "Display Report" };
        string[] factoryList = new string[] { "Display Log", "Print Label" };

        public UpdaterMiscViewModel(ModuleUpdaterViewModel moduleUpdaterVM)
        {
            // A null moduleUpdaterVM still builds a model, but with a null module updater.
            UpdaterMisc = new UpdaterMiscModel(moduleUpdaterVM?.ModuleUpdater);

            updaterMiscList = limitedList;
            // Access levels are compared as integers, so only levels whose enum value is above
            // Repair get all three items; Repair itself sees only "Display Report".
            if (UpdaterMisc?.ModuleUpdater != null &&
                (int)UpdaterMisc.ModuleUpdater.UpdateAccess > (int)TorreNixAccess.Repair)
                updaterMiscList = updaterMiscList.Concat(factoryList).ToArray();
        }

        public void PrepareView()
        {
            // Selects the report, which raises RptFileContent and UpdaterMiscAction.
            SetUpdaterMiscAction("Display Report");
        }

        public string[] UpdaterMiscList { get => updaterMiscList; }

        public void Close()
        {
            if (UpdaterMisc != null)
            {
                UpdaterMisc.Close();
                UpdaterMisc = null;
            }
        }

        public string UpdaterMiscAction
        {
            get => updaterMiscAction;
            set
            {
                // A null or empty value is ignored, leaving the current action unchanged and
                // raising no notification.
                if (!string.IsNullOrEmpty(value))
                {
                    // Accepts either the display name or the matching property name, so
                    // "RptFileContent" and "Display Report" both select the report, and any
                    // unknown value such as "Foo" also falls back to the report.
                    switch (value)
                    {
                        case "Display Report":
                        case "RptFileContent":
                            updaterMiscAction = "Display Report";
                            break;

                        case "Display Log":
                        case "LogFileContent":
                            updaterMiscAction = "Display Log";
                            break;

                        case "Print Label":
                        case "PrintLabelInfos":
                            updaterMiscAction = "Print Label";
                            break;

                        default:
                            updaterMiscAction = "Display Report";
                            break;
                    }

                    // After the switch this is never null, so SetUpdaterMiscAction always runs,
                    // and UpdaterMiscAction is raised twice: once inside that call and once here.
                    if (updaterMiscAction != null)
                    {
                        SetUpdaterMiscAction(updaterMiscAction);
                        RaisePropertyChanged("UpdaterMiscAction");
                    }
                }
            }
        }

        public void SetUpdaterMiscAction(string actionName)
        {
            // Unlike the property setter, this stores the name without mapping; an unknown name is
            // kept as given and raises only UpdaterMiscAction.
            updaterMiscAction = actionName;

            switch(actionName)
            {
                case "Display Report":
                    RaisePropertyChanged("RptFileContent");
                    break;
                case "Display Log":
                    RaisePropertyChanged("LogFileContent");
                    break;
                case "Print Label":
                    RaisePropertyChanged("PrintLabelInfos");
                    break;
            }

            RaisePropertyChanged("UpdaterMiscAction");
        }

        public ObservableCollection<PrintLabelInfo> PrintLabelInfos
        {
            get
            {
                // A new collection with new rows is built on every read, so a copy count edited on
                // rows from an earlier read is not carried into the next one.
                ObservableCollection<PrintLabelInfo> infos = new ObservableCollection<PrintLabelInfo>();

                // Modules being updated take priority, and only those with a non-empty print label
                // add a row; for example, three modules where one has no label give two rows.
                if (ModuleUpdater?.BeingUpdatedModuleList != null)
                {
                    foreach (PrivitixUpdaterModule module in ModuleUpdater.BeingUpdatedModuleList)
                    {
                        if (module?.ConfigRecord?.SfPage != null &&
                            !string.IsNullOrEmpty(module.ConfigRecord.SfPage.PrintLabel))
                        {
                            // Every row starts with zero copies.
                            infos.Add(new PrintLabelInfo
                            {
                                Hardware = module.HardwareRevision,
                                Software = module.SoftwareVersion,
                                Label = module.ConfigRecord.SfPage.PrintLabel,
                                Copies = 0
                            });
                        }
                    }
                }
                else if (ModuleUpdater?.SystemConfig.SFPageInfos != null)
                {
                    // Used only when there is no module list: each SF page adds one row with its
                    // caption as the label, with no filter.
                    foreach (ConfigSFPageInfo info in ModuleUpdater.SystemConfig.SFPageInfos)
                    {
                        infos.Add(new PrintLabelInfo
                        {
                            Hardware = info.HwBase,
                            Software = info.SwVer,
                            Label = info.Caption,
                            Copies = 0
                        });
                    }
                }

                return infos;
            }
        }

        #region ShowReportCommand

        /// <summary>
        /// Created on the first read of ShowReportCommand and reused afterwards; the other command
        /// fields below follow the same pattern.
        /// </summary>
        ExecutableCommand _showReportCommand;

        public bool ShowReportCommand_CanExecute => true;

        public void ShowReportCommand_Executed()
        {
            DisplayReport();
        }

        public ICommand ShowReportCommand
        {
            get
            {
                return _showReportCommand ??
                    (
                        _showReportCommand =
                        new ExecutableCommand
                        (
                            (object param) => { this.ShowReportCommand_Executed(); },
                            (object param) => { return this.ShowReportCommand_CanExecute; }
                        )
                    );
            }
        }
        #endregion ShowReportCommand

        #region DisplayLogCommand

        ExecutableCommand _displayLogCommand;

        public bool DisplayLogCommand_CanExecute => true;

        public void DisplayLogCommand_Executed()
        {
            DisplayLog();
        }

        public ICommand DisplayLogCommand
        {
            get
            {
                return _displayLogCommand ??
                    (
                        _displayLogCommand =
                        new ExecutableCommand
                        (
                            (object param) => { this.DisplayLogCommand_Executed(); },
                            (object param) => { return this.DisplayLogCommand_CanExecute; }
                        )
                    );
            }
        }
        #endregion DisplayLogCommand

        #region PrintLabelCommand

        ExecutableCommand _printLabelCommand;

        /// <summary>
        /// Builds the label list twice per check, and is true only when at least one row exists.
        /// </summary>
        public bool PrintLabelCommand_CanExecute => ((PrintLabelInfos != null) && (PrintLabelInfos.Count > 0));

        public void PrintLabelCommand_Executed()
        {
            // Re-raising PrintLabelInfos makes bindings rebuild the list, which resets every copy
            // count to 0.
            RaisePropertyChanged("PrintLabelInfos");
        }

        public ICommand PrintLabelCommand
        {
            get
            {
                return _printLabelCommand ??
                    (
                        _printLabelCommand =
                        new ExecutableCommand
                        (
                            (object param) => { this.PrintLabelCommand_Executed(); },
                            (object param) => { return this.PrintLabelCommand_CanExecute; }
                        )
                    );
            }
        }
        #endregion PrintLabelCommand

        #region FactoryContinueCommand

        ExecutableCommand _factoryContinueCommand;

        /// <summary>
        /// Requires exactly the PrivitixFactory level, unlike the menu, which is widened for any
        /// level above SuperUser.
        /// </summary>
        public bool FactoryContinueCommand_CanExecute => (ModuleUpdater != null) &&
                                                         (ModuleUpdater.UpdateAccess == TorreNixAccess.Factory);

        public void FactoryContinueCommand_Executed()
        {
            // The command only raises "FactoryContinue" for a listener to act on.
            RaisePropertyChanged("FactoryContinue");
        }

        public ICommand FactoryContinueCommand
        {
            get
            {
                return _factoryContinueCommand ??
                    (
                        _factoryContinueCommand =
                        new ExecutableCommand
                        (
                            (object param) => { this.FactoryContinueCommand_Executed(); },
                            (object param) => { return this.FactoryContinueCommand_CanExecute; }
                        )
                    );
            }
        }
        #endregion FactoryContinueCommand

        #region ConfigContinueCommand

        ExecutableCommand _configCommand;

        public bool ConfigContinueCommand_CanExecute => true;

        public void ConfigContinueCommand_Executed()
        {
            // The command only raises "ConfigRestart" for a listener to act on.
            RaisePropertyChanged("ConfigRestart");
        }

        public ICommand ConfigContinueCommand
        {
            get
            {
                return _configCommand ??
                    (
                        _configCommand =
                        new ExecutableCommand
                        (
                            (object param) => { this.ConfigContinueCommand_Executed(); },
                            (object param) => { return this.ConfigContinueCommand_CanExecute; }
                        )
                    );
            }
        }
        #endregion ConfigContinueCommand

        #region ConnectContinueCommand

        ExecutableCommand _connectCommand;

        public bool ConnectContinueCommand_CanExecute => true;

        public void ConnectContinueCommand_Executed()
        {
            // The command only raises "ConnectRestart" for a listener to act on.
            RaisePropertyChanged("ConnectRestart");
        }

        public ICommand ConnectContinueCommand
        {
            get
            {
                return _connectCommand ??
                    (
                        _connectCommand =
                        new ExecutableCommand
                        (
                            (object param) => { this.ConnectContinueCommand_Executed(); },
                            (object param) => { return this.ConnectContinueCommand_CanExecute; }
                        )
                    );
            }
        }
        #endregion ConnectContinueCommand

        #region FinishCommand

        ExecutableCommand _finishCommand;

        public bool FinishCommand_CanExecute => true;

        public void FinishCommand_Executed()
        {
            // The command only raises "FinishSystemUpdate" for a listener to act on.
            RaisePropertyChanged("FinishSystemUpdate");
        }

        public ICommand FinishCommand
        {
            get
            {
                return _finishCommand ??
                    (
                        _finishCommand =
                        new ExecutableCommand
                        (
                            (object param) => { this.FinishCommand_Executed(); },
                            (object param) => { return this.FinishCommand_CanExecute; }
                        )
                    );
            }
        }

        #endregion FinishCommand

    }
}
