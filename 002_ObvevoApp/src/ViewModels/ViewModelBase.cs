/*
 * Empty abstract ObservableObject base; TrocaDeAparelho derives from it.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace Obvevo.App.ViewModels;

public abstract class ViewModelBase : ObservableObject
{
}
