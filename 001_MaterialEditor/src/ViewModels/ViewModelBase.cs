/*
 * Empty shared base class for view models, built on ObservableObject.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace MaterialEditor.ViewModels
{
  public class ViewModelBase : ObservableObject
  {
  }
}
