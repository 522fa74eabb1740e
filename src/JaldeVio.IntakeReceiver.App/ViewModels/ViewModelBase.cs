/*
 * Shared base giving view models ObservableObject's property change notification.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace JaldeVio.IntakeReceiver.App.ViewModels;

public abstract class ViewModelBase : ObservableObject
{
}
