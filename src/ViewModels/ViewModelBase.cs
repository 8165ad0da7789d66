/*
 * Base for the view models: SetProperty assigns a backing field and raises PropertyChanged for the
 * calling property only when the value differs under the type's default equality.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace DiskCleaner.ViewModels;

/// <summary>所有页面 ViewModel 的基类，实现属性变更通知。</summary>
public abstract class ViewModelBase : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;

    protected void OnPropertyChanged([CallerMemberName] string? propertyName = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));

    protected bool SetProperty<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
    {
        // Returning false lets callers skip raising dependent notifications when nothing changed.
        if (EqualityComparer<T>.Default.Equals(field, value)) return false;
        field = value;
        OnPropertyChanged(propertyName);
        return true;
    }
}
