/*
 * Wraps a section contract for navigation, exposing its fields read-only and adding two mutable
 * view states, selection and card count, that notify on change.
 */
using System;
using Molds.Contracts.Presentation;
namespace Molds.Desktop.ViewModels;
public sealed class ProductAreaSectionViewModel : ObservableObject
{
	private bool _isSelected;

	private int _cardCount;

	public ProductAreaSectionContract Contract { get; }

	public UiCategory PageCategory => Contract.PageCategory;

	public ProductAreaSection Section => Contract.Section;

	public string Title => Contract.Title;

	public string ShortTitle => Contract.ShortTitle;

	public string Description => Contract.Description;

	public string IconGlyph => Contract.IconGlyph;

	public int SortOrder => Contract.SortOrder;

	public bool IsSelected
	{
		get
		{
			return _isSelected;
		}
		set
		{
			SetProperty(ref _isSelected, value, "IsSelected");
		}
	}

	public int CardCount
	{
		get
		{
			return _cardCount;
		}
		set
		{
			SetProperty(ref _cardCount, value, "CardCount");
		}
	}

	public ProductAreaSectionViewModel(ProductAreaSectionContract contract)
	{
		Contract = contract ?? throw new ArgumentNullException("contract");
		// Validation runs at construction, so anything Validate raises surfaces here rather than
		// when properties are read.
		contract.Validate();
	}

	/// <summary>
	/// Lets list controls that fall back to ToString show the title.
	/// </summary>
	public override string ToString()
	{
		return Title;
	}
}
