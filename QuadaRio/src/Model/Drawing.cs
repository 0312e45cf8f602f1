/*
 * Models one node in a site's tree of drawings, with display fields refreshed from server data and
 * a parent link that keeps parents' child lists in step. Setting Parent moves the node from the
 * old parent's Children to the new one's. Changes to a node's addresses are announced on the node
 * and on every ancestor, since their descendant address lists include them.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Xamarin.Forms.Maps;
using QuadaRio.API;

namespace QuadaRio.Model
{
    public class Drawing : ModelObject
    {

		public Drawing( Site site, int id ) : base( site.Cloud )
        {
            Site = site;
            ID = id;
            _children = new ObservableCollection< Drawing >();
            _childAddresses = new ObservableCollection< Address >();
			Children = new ReadOnlyObservableCollection<Drawing>( _children );
            ChildAddresses = new ReadOnlyObservableCollection<Address>( _childAddresses );
        }

        /// <summary>
        /// Raises a notification only for fields whose value changed. DisplayType is assigned
        /// before Image so the image rule below sees the new display type.
        /// </summary>
        internal void Update( string name, string type, DrawingDisplayType displayType, string image, Position? coordinates )
        {
            if ( Name != name )
            {
                Name = name;
                OnPropertyChanged( nameof( Name ) );
            }
            if ( Type != type )
            {
                Type = type;
                OnPropertyChanged( nameof( Type ) );
            }
            if ( DisplayType != displayType )
            {
                DisplayType = displayType;
                OnPropertyChanged( nameof( DisplayType ) );
            }
            if ( Image != image )
            {
                // An image is kept only for IMAGE display; otherwise, or when null, an empty
                // string is stored.
                Image = DisplayType == DrawingDisplayType.IMAGE ? image ?? "" : "";
                OnPropertyChanged( nameof( Image ) );
            }
            if ( Coordinates != coordinates )
            {
                // A null position is stored as the default Position.
                Coordinates = coordinates ?? default( Position );
                OnPropertyChanged( nameof( Coordinates ) );
            }
        }

        public Site Site { get; }

        public int ID { get; }

        public string Name { get; private set; }
        public string Type { get; private set; }
        public string Image { get; private set; }
        public Position Coordinates { get; private set; }
        public DrawingDisplayType DisplayType { get; private set; }

        Drawing _parent;
        public Drawing Parent
        {
            get => _parent;

			// Detaching from the old parent before storing the new one keeps a drawing in at most
			// one parent's Children. Re-setting the same parent returns early, so no duplicate
			// entry is added.
			internal set
            {
                if ( value == _parent )
                    return;
                _parent?.RemoveChild( this );
                _parent = value;
                OnPropertyChanged( nameof( Parent ) );
                _parent?.AddChild( this );
            }
        }

        /// <summary>
        /// Orders the chain from the root down to this drawing: for A above B above C, C starts as
        /// [C], reversed ancestors add B then A giving [C,B,A], and the final reverse gives
        /// [A,B,C].
        /// </summary>
        public IReadOnlyCollection<Drawing> AncestorTree
        {
            get
            {
                var tree = new System.Runtime.CompilerServices.ReadOnlyCollectionBuilder<Drawing>();
                tree.Add( this );
                foreach ( var parent in Ancestors.Reverse() )
                    tree.Add( parent );
                tree.Reverse();
                return tree.ToReadOnlyCollection();
            }
        }

        /// <summary>
        /// Recursion yields the root first, so for C under B under A this yields A then B; a root
        /// yields nothing.
        /// </summary>
        public IEnumerable<Drawing> Ancestors
        {
            get
            {
                if ( Parent != null )
                {
                    foreach ( var ancestor in Parent.Ancestors )
                        yield return ancestor;
                    yield return Parent;
                }
            }
        }

        private readonly ObservableCollection<Drawing> _children;
        public ReadOnlyObservableCollection<Drawing> Children { get; private set; }

        public IEnumerable<Drawing> Descendants => Children.Concat( Children.SelectMany( child => child.Descendants ) );

        readonly ObservableCollection<Address> _childAddresses;
        public ReadOnlyObservableCollection<Address> ChildAddresses { get; private set; }

        public IEnumerable<Address> DescendantAddresses => ChildAddresses.Concat( Children.SelectMany( child => child.DescendantAddresses ) );

        void AddChild( Drawing child )
        {
            _children.Add( child );
            // A null name signals that every property may have changed, which covers Children,
            // HasChildren, Descendants and AllIDs at once.
            OnPropertyChanged( null );
        }

        void RemoveChild( Drawing child )
        {
            _children.Remove( child );
            OnPropertyChanged( null );
        }

        internal void AddAddress( Address address )
        {
            _childAddresses.Add( address );
            OnChildAddressChanged();
        }

        internal void RemoveAddress( Address address )
        {
            _childAddresses.Remove( address );
            OnChildAddressChanged();
        }

        void OnChildAddressChanged()
        {
            OnPropertyChanged( nameof( ChildAddresses ) );
            OnPropertyChanged( nameof( DescendantAddresses ) );
            foreach ( var ancestor in Ancestors )
                ancestor.OnPropertyChanged( nameof( DescendantAddresses ) );
        }

        public bool HasParent => _parent != null;
        public bool HasChildren => _children.Count > 0;
        public IEnumerable<int> AllIDs => new[] { ID }.Concat( Children.SelectMany( child => child.AllIDs ) );
        /// <summary>
        /// Joins names from the root down with ", "; a drawing whose Name is null shows its site's
        /// name instead.
        /// </summary>
        public string FullName => ( Parent != null ? Parent.FullName + ", " : "" ) + ( Name ?? Site.Name );
        /// <summary>
        /// Leaves out the root: the root gives "", its child gives only its own name, and a
        /// grandchild gives "Child, Grandchild".
        /// </summary>
        public string FullNameNoRoot
        {
            get
            {
                if ( Parent == null )
                    return "";
                string parent_name = Parent.FullNameNoRoot;
                if ( parent_name == "" )
                    return Name;
                return parent_name + ", " + Name;
            }
        }

        public bool HasImage => DisplayType == DrawingDisplayType.IMAGE && !string.IsNullOrEmpty( Image );

        /// <summary>
        /// Depends only on the display type, not on whether real coordinates were supplied.
        /// </summary>
        public bool HasPosition => DisplayType == DrawingDisplayType.MAP;
    }
}
