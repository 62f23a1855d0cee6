using System.Windows;
using System.Windows.Controls;
using TorreNix.UpdaterViewModels;
using System.ComponentModel;
using System.IO;
using CyriDex;

namespace TorreNix.UpdaterViews
{
    public partial class DisplayContentView : UserControl, INotifyPropertyChanged, IPrivitixUserControlBase
    {



        private string displayContent;
        public string DisplayContent
        {
            get { return displayContent; }
            set { displayContent = value; NotifyPropertyChanged("DisplayContent"); }
        }
        public TabItem PreviousTabItem { get; set; }

        public string ReadFileContent(string filePathName)
        {
            if (string.IsNullOrEmpty(filePathName) || !File.Exists(filePathName))
            {
                return DisplayContent = string.Empty;
            }
            else
            {
                return DisplayContent = File.ReadAllText(filePathName ?? string.Empty);
            }
        }

        public DisplayContentView(double MainChildPanelWidth)
        {
            InitializeComponent();

            displayContent = "no content yet";
            PreviousTabItem = null;

            DataContext = this;

        }

        # region Public Methods

        /// <summary>
        /// Parent view call this method to do any preparation work before the content is displayed
        /// </summary>
        public void Prepare()
        {

        }

        /// <summary>
        /// Parent view call this method to close the child view
        /// </summary>
        public void CloseView()
        {
        }

        #endregion

        # region Methods and Handles of INotifyPropertyChanged Interface

        /// <summary>
        /// INotifyPropertyChanged Interface Event Handler declaration 
        /// use NotifyPropertyChanged to invoke event handler
        /// The resulting handler will notify WPF to check the property value.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;
        public void NotifyPropertyChanged(string propertyName = "")
        {
            var handler = PropertyChanged;
            if (handler != null)
                handler(this, new PropertyChangedEventArgs(propertyName));
        }


        #endregion

        # region Commands

        private ExecutableCommand doneDisplayContentCmd = null;
        public ExecutableCommand DoneDisplayContentCmd
        {
            get { return doneDisplayContentCmd ?? (doneDisplayContentCmd = new ExecutableCommand(param => DoneDisplayContentCmd_Executed(), param => DoneDisplayContentCmd_CanExecute)); }
        }

        public bool DoneDisplayContentCmd_CanExecute
        {
            get { return true; }
        }

        public void DoneDisplayContentCmd_Executed()
        {
            NotifyPropertyChanged($"DoneDisplayContent");
        }

        #endregion
    }
}
