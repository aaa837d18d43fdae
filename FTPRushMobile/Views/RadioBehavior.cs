/*
 * A behavior that adds its own tap recognizer to the view it is attached to. A static list holds a
 * weak reference to every instance, so group members can be found without keeping pages alive.
 * Checking one, by tap or by binding, sets IsChecked false on every other live behavior with the
 * same GroupName. Unchecking one leaves the others alone.
 */
using System;
using System.Collections.Generic;
using Xamarin.Forms;

namespace FTPRushMobile.Views
{
    /// <summary>
    /// Makes a layout one choice of a group: a tap checks it, and checking one unchecks the others of its GroupName
    /// </summary>
    public class RadioBehavior : Behavior<View>
    {
        private static readonly List<WeakReference<RadioBehavior>> _behaviors = new List<WeakReference<RadioBehavior>>();

        public static readonly BindableProperty IsCheckedProperty = BindableProperty.Create(nameof(IsChecked), typeof(bool), typeof(RadioBehavior), false,
            propertyChanged: OnIsCheckedChanged);

        private readonly TapGestureRecognizer _tap = new TapGestureRecognizer();

        public string GroupName { get; set; }

        public bool IsChecked
        {
            get { return (bool)GetValue(IsCheckedProperty); }
            set { SetValue(IsCheckedProperty, value); }
        }

        public RadioBehavior()
        {
            _tap.Tapped += (sender, e) => IsChecked = true;
            _behaviors.Add(new WeakReference<RadioBehavior>(this));
        }

        protected override void OnAttachedTo(View bindable)
        {
            base.OnAttachedTo(bindable);
            bindable.GestureRecognizers.Add(_tap);
        }

        protected override void OnDetachingFrom(View bindable)
        {
            bindable.GestureRecognizers.Remove(_tap);
            base.OnDetachingFrom(bindable);
        }

        private static void OnIsCheckedChanged(BindableObject bindable, object oldValue, object newValue)
        {
            var checkedBehavior = (RadioBehavior)bindable;
            if (!(bool)newValue)
            {
                return;
            }

            // Dead references are pruned only when something becomes checked, so the list grows
            // with new instances between checks.
            _behaviors.RemoveAll(reference => !reference.TryGetTarget(out _));
            foreach (var reference in _behaviors)
            {
                // Groups are compared as strings, so all behaviors whose GroupName is null form
                // one group.
                if (reference.TryGetTarget(out RadioBehavior behavior) && behavior != checkedBehavior && behavior.GroupName == checkedBehavior.GroupName)
                {
                    // Setting false re-enters OnIsCheckedChanged, which returns before touching
                    // the list, so the list isn't changed during this loop.
                    behavior.IsChecked = false;
                }
            }
        }
    }
}
