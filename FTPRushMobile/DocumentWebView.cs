/*
 * A Xamarin.Forms view with no drawing logic of its own that carries a two-way bindable Uri and
 * Loading flag, plus a plain IsLocal flag and an assignable Finished callback.
 */
using System;
using Xamarin.Forms;

namespace FTPRushMobile
{
    public class DocumentWebView : View
    {
        public static readonly BindableProperty UriProperty = BindableProperty.Create (
            "Uri",
            typeof (string),
            typeof (DocumentWebView),
            default (string),
            BindingMode.TwoWay
            );

        public string Uri {
            set { SetValue (UriProperty, value); }
            get { return (string)GetValue (UriProperty); }
        }


        /// <summary>
        /// Loading defaults to true, so a binding reads the view as loading until something sets it
        /// false; two-way mode lets that change flow back to the source.
        /// </summary>
        public static readonly BindableProperty LoadingProperty = BindableProperty.Create(
         "Loading",
         typeof(bool),
         typeof(DocumentWebView),
         true,
         BindingMode.TwoWay);

        public bool Loading
        {
            set { SetValue(LoadingProperty, value); }
            get { return (bool)GetValue(LoadingProperty); }
        }

        public bool IsLocal { get; set; }

        public EventHandler<EventArgs> Finished;
    }
}
