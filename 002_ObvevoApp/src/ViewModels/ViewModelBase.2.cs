/*
 * Gives view models one shared base with property-change notification from ObservableObject.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace Obvevo.App.ViewModels;

/// <summary>
/// Adds no members of its own.
/// </summary>
public abstract class ViewModelBase : ObservableObject
{
}
