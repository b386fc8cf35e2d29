/*
 * Holds an applied-out-of-total count and derives labels from it; Update raises all six properties
 * only when either number changes.
 */
using System;
using System.Globalization;
namespace Molds.Desktop.ViewModels;
public sealed class PageActivityViewModel : ObservableObject
{
	private int _applied;

	private int _total;

	public int Applied => _applied;

	public int Total => _total;

	public bool HasRows => _total > 0;

	public string Label => $"{_applied} of {_total} applied";

	/// <summary>
	/// Math.Round rounds halves to even by default, so 1 of 8 (12.5) shows "12 %"; a zero total
	/// gives empty text instead of dividing by zero.
	/// </summary>
	public string PercentLabel => _total == 0 ? string.Empty : $"{Math.Round(100d * _applied / (double)_total).ToString("0", CultureInfo.InvariantCulture)} %";

	public double Fraction => _total == 0 ? 0 : _applied / (double)_total;

	internal void Update(int applied, int total)
	{
		if (applied != _applied || total != _total)
		{
			_applied = applied;
			_total = total;
			OnPropertyChanged("Applied");
			OnPropertyChanged("Total");
			OnPropertyChanged("HasRows");
			OnPropertyChanged("Label");
			OnPropertyChanged("PercentLabel");
			OnPropertyChanged("Fraction");
		}
	}
}
