/*
 * Keeps a reference to the attached bindable object and copies its BindingContext onto the
 * behavior. Bindings declared on the behavior then resolve against the same context. Attaching
 * subscribes to context changes, and detaching unsubscribes and clears the reference.
 */
using System;
using Xamarin.Forms;

namespace QuadaRio.Utils {
    /// Helper type to provide BindableProperty names and BindingContextChanged events
    ///     for behaviors.
    public class BehaviorBase<T> : Behavior<T>
        where T : BindableObject {
        public T AssociatedObject { get; private set; }

        protected override void OnAttachedTo(T entry) {
            base.OnAttachedTo(entry);
            AssociatedObject = entry;

            // A null context is left alone here; the change handler copies it once a context is
            // set.
            if (entry.BindingContext != null) {
                BindingContext = entry.BindingContext;
            }

            entry.BindingContextChanged += OnBindingContextChanged;
        }

        protected override void OnDetachingFrom(T entry) {
            base.OnDetachingFrom(entry);
            entry.BindingContextChanged -= OnBindingContextChanged;
            AssociatedObject = null;
        }

        void OnBindingContextChanged(object sender, EventArgs e) {
            OnBindingContextChanged();
        }

        protected override void OnBindingContextChanged() {
            base.OnBindingContextChanged();
            BindingContext = AssociatedObject.BindingContext;
        }
    }
}
