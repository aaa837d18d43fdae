using System;
using Xamarin.Forms;

namespace FTPRushMobile.Controls
{
    /// <summary>
    /// A box with a label; a tap toggles it and raises CheckTapped, any change raises CheckedChanged
    /// </summary>
    public class CheckBox : ContentView
    {
        /// <summary>
        /// The binding is two-way so a tap writes back to a bound source. The default false matches
        /// the unchecked image the box starts with.
        /// </summary>
        public static readonly BindableProperty IsCheckedProperty = BindableProperty.Create(nameof(IsChecked), typeof(bool), typeof(CheckBox), false,
            BindingMode.TwoWay, propertyChanged: OnIsCheckedChanged);

        public static readonly BindableProperty TextProperty = BindableProperty.Create(nameof(Text), typeof(string), typeof(CheckBox), string.Empty,
            propertyChanged: (bindable, oldValue, newValue) => ((CheckBox)bindable)._label.Text = (string)newValue);

        private readonly Image _box = new Image { Source = ImageSource.FromResource("FTPRushMobile.Images.unchecked.png") };
        private readonly Label _label = new Label { VerticalOptions = LayoutOptions.Center };

        public event EventHandler<bool> CheckedChanged;
        public event EventHandler<bool> CheckTapped;

        public CheckBox()
        {
            var tap = new TapGestureRecognizer();
            // Setting IsChecked raises CheckedChanged first, through the property callback.
            // CheckTapped then follows only for a user tap, carrying the new value.
            tap.Tapped += (sender, e) =>
            {
                IsChecked = !IsChecked;
                CheckTapped?.Invoke(this, IsChecked);
            };
            GestureRecognizers.Add(tap);
            Content = new StackLayout { Orientation = StackOrientation.Horizontal, Children = { _box, _label } };
        }

        public bool IsChecked
        {
            get { return (bool)GetValue(IsCheckedProperty); }
            set { SetValue(IsCheckedProperty, value); }
        }

        public string Text
        {
            get { return (string)GetValue(TextProperty); }
            set { SetValue(TextProperty, value); }
        }

        /// <summary>
        /// This is called only when the value actually changes, so setting the same value again
        /// raises no CheckedChanged.
        /// </summary>
        private static void OnIsCheckedChanged(BindableObject bindable, object oldValue, object newValue)
        {
            var checkBox = (CheckBox)bindable;
            checkBox._box.Source = ImageSource.FromResource((bool)newValue ? "FTPRushMobile.Images.checked.png" : "FTPRushMobile.Images.unchecked.png");
            checkBox.CheckedChanged?.Invoke(checkBox, (bool)newValue);
        }
    }
}
