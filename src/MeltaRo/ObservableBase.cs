using System.ComponentModel;

namespace MeltaRo;

/// <summary>
/// Base for models that tell views about changes. An empty name means every property changed.
/// </summary>
internal abstract class ObservableBase : INotifyPropertyChanged
{
	public event PropertyChangedEventHandler PropertyChanged;

	public void RaisePropertyChanged(string name = "") => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}
