/*
 * Holds one pickable entry as bindable state: its value, whether it is selected, the view shown
 * for it and whether it is visible. PickerOption pairs a key with its display text.
 */
using System;
using Xamarin.Forms;

namespace QuadaRio.Controls
{
	public class PickerItem : BindableObject
	{
		public static readonly BindableProperty ValueProperty =
		    BindableProperty.Create(nameof(Value), typeof(Object), typeof(PickerItem), null);

		public static readonly BindableProperty SelectedProperty =
		    BindableProperty.Create(nameof(Selected), typeof(bool), typeof(PickerItem), false);

		public static readonly BindableProperty ContentProperty =
		    BindableProperty.Create(nameof(Content), typeof(View), typeof(PickerItem), null);

		public static readonly BindableProperty IsVisibleProperty =
		    BindableProperty.Create(nameof(IsVisible), typeof(bool), typeof(PickerItem), true);

		/// <summary>
		/// The property is registered as object, but the getter casts to PickerOption, so only a
		/// PickerOption or null can be read back.
		/// </summary>
		public PickerOption Value
		{
			get => (PickerOption) GetValue(ValueProperty);
			set => SetValue(ValueProperty, value);
		}
		
		public bool Selected
		{
			get => (bool)GetValue(SelectedProperty);
			set => SetValue(SelectedProperty, value);
		}

		public View Content
		{
			get => (View)GetValue(ContentProperty);
			set => SetValue(ContentProperty, value);
		}

		public bool IsVisible
		{
			get => (bool)GetValue(IsVisibleProperty);
			set => SetValue(IsVisibleProperty, value);
		}
	}

	/// <summary>
	/// A plain key and display pair with no change notification, so edits made after binding are
	/// not reported.
	/// </summary>
	public class PickerOption
	{
		public object Key { get; set; }

		public string Display { get; set; }
	}
}
