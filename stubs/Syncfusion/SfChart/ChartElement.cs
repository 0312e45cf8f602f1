// Stand-in for the element plumbing of Syncfusion.SfChart.XForms: the parts of a chart (axes, series, styles...)
// are Forms elements parented to the part that holds them, so bindings, {DynamicResource}, {TemplateBinding}
// and x:Name reach them as in any Forms tree.
using System.Collections.Generic;
using System.Collections.ObjectModel;
using Xamarin.Forms;

namespace Syncfusion.SfChart.XForms
{
    // The parts one owner holds: parents them (the first owner keeps a shared part) and passes its BindingContext on.
    internal sealed class ChildElements
    {
        readonly Element owner;
        readonly List<Element> items = new List<Element>();

        public ChildElements(Element owner) => this.owner = owner;

        public T Replace<T>(T old, T value) where T : Element
        {
            if (old != null && items.Remove(old) && old.Parent == owner)
                old.Parent = null;
            if (value != null)
            {
                items.Add(value);
                if (value.Parent == null)
                    value.Parent = owner;
            }
            return value;
        }

        public void PassBindingContext()
        {
            foreach (var item in items)
                BindableObject.SetInheritedBindingContext(item, owner.BindingContext);
        }
    }

    public abstract class ChartElement : Element
    {
        internal readonly ChildElements Children;

        protected ChartElement() => Children = new ChildElements(this);

        protected override void OnBindingContextChanged()
        {
            base.OnBindingContextChanged();
            Children.PassBindingContext();
        }
    }

    // A list of chart parts whose items belong to the part that holds the list.
    public class ChartCollection<T> : ObservableCollection<T> where T : Element
    {
        readonly ChildElements owner;

        internal ChartCollection(ChildElements owner) => this.owner = owner;

        protected override void InsertItem(int index, T item)
        {
            owner.Replace(null, item);
            base.InsertItem(index, item);
        }

        protected override void SetItem(int index, T item)
        {
            owner.Replace(this[index], item);
            base.SetItem(index, item);
        }

        protected override void RemoveItem(int index)
        {
            owner.Replace(this[index], null);
            base.RemoveItem(index);
        }

        protected override void ClearItems()
        {
            foreach (var item in this)
                owner.Replace(item, null);
            base.ClearItems();
        }
    }
}
