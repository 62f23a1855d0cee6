/*
 * The view models' base classes. UpdaterBaseModel (007) carries PropertyChanged; ViewModelBase
 * (RaisePropertyChanged) and BaseViewModel (OnPropertyChanged) are the two names the view models
 * raise it under.
 */
using TorreNix.UpdaterModels;

namespace DraveTec.BaseClasses
{
    public class ViewModelBase : UpdaterBaseModel
    {
        public void RaisePropertyChanged(string propertyName) => NotifyPropertyChanged(propertyName);
    }
}

namespace TorreNix.UpdaterViewModels
{
    public class BaseViewModel : UpdaterBaseModel
    {
        public void OnPropertyChanged(string propertyName) => NotifyPropertyChanged(propertyName);
    }
}
