/*
 * Keeps each entity's attribute values in one object array, where the per-type EAD map turns a
 * name into a slot number and slots 0 and 1 hold the state and the dirty-field set. Writes go
 * through SetVal, which trims strings, records the name as dirty and moves an Unchanged entity to
 * Modified. Writing an unknown name through the indexer registers it with EAD and grows the array.
 * Children, ChildNames and Clone walk the child-list slots listed in _EAD._Creators, while SameAs
 * and the XML output walk the attribute names. Property descriptors for data binding are built
 * once per runtime type and cached under a lock.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;
using System.Web.Script.Serialization;
using System.Xml;

namespace Briraria.Delo.Common
{

	[Serializable]
	public abstract class EntityBase : IDirectFieldAccess, ICloneable, ICustomTypeDescriptor
	{
		/// <summary>
		/// First slot after the system slots: the Fld enum gives 2, so the first real field sits at
		/// index 2.
		/// </summary>
		protected const int NextFldNum = (int)Fld.NextFldNum;
		/// <summary>
		/// GetAttributesDictKeys skips this many names (2) when system keys are not wanted, so it
		/// relies on _EAD._Names starting with these two slots.
		/// </summary>
		internal static string[] SystemAttrubuteNames = new string[2] { "_State", "_DirtyFields" };

		protected object[] _values;

		public abstract EntityBaseRef Ref { get; }

		/// <summary>
		/// The name is marked dirty even when the new value equals the current one. Strings lose
		/// trailing whitespace, so "abc  " is stored as "abc" and "   " as null. A name not yet
		/// registered makes TryGetValue fail, and the indexer setter then registers it.
		/// </summary>
		public virtual void SetVal( string attributeName, object value )
		{
			_DirtyFields.Add( attributeName );

			if ( value is string )
			{
				var trimmedString = ( (string)value ).TrimEnd();
				value = trimmedString == string.Empty ? null : trimmedString;
			}

			if ( TryGetValue( attributeName, out var current ) && Object.Equals( current, value ) )
				return;

			this[ attributeName ] = value;

			if ( _State == EntityStateEnum.Unchanged )
				_State = EntityStateEnum.Modified;
		}

		/// <summary>
		/// (NextFldNum + pos)
		/// </summary>
		protected void SetVal( int pos, object value )
		{
			// The position is an absolute index into both _names and _values, with no registration
			// step, so it must already be in range.
			var attributeName = _EAD._Names[ pos ];
			_DirtyFields.Add( attributeName );

			if ( value is string )
			{
				string trimmedString = ( (string)value ).TrimEnd();
				value = trimmedString == string.Empty ? null : trimmedString;
			}

			if ( Object.Equals( _values[ pos ], value ) )
				return;

			_values[ pos ] = value;

			if ( _State == EntityStateEnum.Unchanged )
				_State = EntityStateEnum.Modified;
		}

		[ScriptIgnore]
		public EntityStateEnum _State
		{
			get
			{
				// An empty slot reads as Unchanged; the setter stores the state as a boxed int,
				// which unboxes directly to the enum.
				var obj = _values[ (int)Fld._State ];
				return obj == null ? EntityStateEnum.Unchanged : (EntityStateEnum)obj;
			}
			set { _values[ (int)Fld._State ] = (int)value; }
		}

		public bool IsState( params EntityStateEnum[] test )
		{
			var state = _State;
			// True if the current state matches any argument; called with no arguments it returns
			// false.
			foreach ( var item in test )
			{
				if ( state == item )
					return true;
			}
			return false;
		}

		/// <summary>
		/// Returns null until something creates the set, so IsDirty and Clone can read it without
		/// allocating.
		/// </summary>
		private ICollection<string> GetDirtyFildsInternal() => _values[ (int)Fld._DirtyFields ] as ICollection<string>;

		[ ScriptIgnore ]
		public ICollection<string> _DirtyFields
		{
			get
			{
				var result = GetDirtyFildsInternal();
				if ( result == null )
				{
					// Created on first access and case-insensitive, so "Name" and "NAME" count as
					// one dirty field.
					result = new HashSet<string>( StringComparer.OrdinalIgnoreCase );
					_values[ (int)Fld._DirtyFields ] = result;
				}
				return result;
			}
		}

		public bool IsDirty( string attributeName ) => GetDirtyFildsInternal()?.Contains( attributeName ) ?? false;

		public IEnumerable<T> Children<T>( bool recursive ) where T : EntityBase => Children<T>( recursive, false );

		/// <summary>
		/// Depth-first: each child is yielded before its descendants. Items that are not EntityBase
		/// are skipped, but any EntityBase is searched when recursive, even if it is not a T. With
		/// reverse set, only the order within each list flips: for the list [A(a1), B], reverse and
		/// recursive give B, A, a1.
		/// </summary>
		public IEnumerable<T> Children<T>( bool recursive, bool reverse ) where T : EntityBase
		{
			int i_max = _EAD._Creators.Count;
			for ( int i = 0; i < i_max; i++ )
			{
				var pos = _EAD._Creators[ i ];
				var collection = _values[ pos ] as System.Collections.IList;
				if ( collection != null )
				{
					int j_max = collection.Count;
					if ( reverse )
					{
						for ( int j = j_max - 1; j >= 0; j-- )
						{
							var ent = collection[ j ] as EntityBase;
							var result = ent as T;
							if ( result != null )
								yield return result;

							if ( recursive && ent != null )
							{
								foreach ( var rr in ent.Children<T>( recursive, reverse ) )
									yield return rr;
							}
						}
					}
					else
					{
						for ( int j = 0; j < j_max; j++ )
						{
							var ent = collection[ j ] as EntityBase;
							var result = ent as T;
							if ( result != null )
								yield return result;

							if ( recursive && ent != null )
							{
								foreach ( var rr in ent.Children<T>( recursive, reverse ) )
									yield return rr;
							}
						}
					}
				}

			}
		}

#region === Mutable support ===

		private bool _mutable = true;
		internal bool _Mutable { get => _mutable; set => _mutable = value; }
		/// <summary>
		/// Not serialized, so OnDeserializedMethod looks it up again from the runtime type.
		/// </summary>
		[NonSerialized]
		private EAD _EAD;

#endregion === Mutable support ===

#region === ctors ===

		public EntityBase()
		{
			// The per-type map comes first, because InitValues on it supplies the initial array,
			// including any child lists.
			_EAD = EAD.GetEAD( GetType() );
			_values = _EAD.InitValues();
		}
#endregion === ctors ===

#region === dyn fields ===

		private Dictionary<string, object> _dynAttributes
		{
			get;
			set;
		}

#endregion === dyn fields ===

#region === Serialization ===

		[OnDeserialized]
		internal void OnDeserializedMethod( StreamingContext context ) =>
			_EAD = EAD.GetEAD( GetType() );
#endregion

#region === core ops ===

		public object this[ string attributeName ]
		{
			get
			{
				// A registered name whose slot is empty returns null; only an unregistered name
				// throws.
				if ( TryGetValue( attributeName, out var result ) )
					return result;
				throw new Exception( string.Format( "Элемент отсутствует в словаре: {0}", attributeName ) );
			}
			internal set  //типо говорим публике что прямая установка атрибутов запрещена
			{
				// For an unknown name, RegisterAttrPos returns a map that contains it, and this
				// instance keeps that map. If the new position lies past the end, the array is
				// replaced with one of _EAD.Count slots and the old values are copied over. For
				// example, a 5-slot array and a new position 5 grow to _EAD.Count slots.
				int pos = FindPos( attributeName );
				if ( pos == -1 )
				{
					_EAD = EAD.RegisterAttrPos( _EAD, attributeName );
					pos = FindPos( attributeName );

					if ( _values.Length <= pos )
					{
						var old = _values;
						_values = new object[ _EAD.Count ];
						Array.Copy( old, _values, old.Length );
					}
				}
				_values[ pos ] = value;
			}
		}

		private int FindPos( string attributeName ) => _EAD.TryGetValue( attributeName, out var result ) ? result : -1;
#endregion

#region === Owner reference (not saved) ===

		public virtual EntityBaseRef OwnerRef { get; }

#endregion === Owner reference (not saved) ===

#region === IDictionary support ===

		[ System.Obsolete( "Любая установка значения добавляет его в состав" ) ]
		public bool ContainsKey( string fieldName ) => FindPos( fieldName ) != -1 || _dynAttributes != null && _dynAttributes.ContainsKey( fieldName );

		/// <summary>
		/// Looks only at registered slots, not at _dynAttributes; on a miss, value is null.
		/// </summary>
		public bool TryGetValue( string fieldName, out object value )
		{
			value = null;

			var r = _EAD.TryGetValue( fieldName, out int fieldNum );
			if ( r )
				value = _values[ fieldNum ];
			return r;
		}

		public IEnumerable<string> GetAttributesDictKeys( bool includeSystemKeys = false ) => includeSystemKeys ? _EAD._Names : _EAD._Names.Skip( SystemAttrubuteNames.Length );

		/// <summary>
		/// Yields names in _Creators order, the same order in which Children and Clone visit the
		/// child lists.
		/// </summary>
		public IEnumerable<string> ChildNames()
		{
			int i_max = _EAD._Creators.Count;
			for ( int i = 0; i < i_max; i++ )
			{
				var pos = _EAD._Creators[ i ];
				yield return _EAD._Names[ pos ];
			}
		}

		/// <summary>
		/// Includes the system slots and reads each value through the indexer.
		/// </summary>
		internal IEnumerable<KeyValuePair<string, object>> GetEnumerator()
		{
			foreach ( var key in GetAttributesDictKeys( true ) )
				yield return new KeyValuePair<string, object>( key, this[ key ] );
		}
#endregion

		/// <summary>
		/// Records of different runtime types are never equal. Only fields are compared, not the
		/// system slots (_State, _DirtyFields). Fields whose names end in "_List" are compared item
		/// by item in order, using SameAs on each child.
		/// </summary>
		public bool SameAs( EntityBase e )
		{
			if ( e == null || e.GetType() != GetType() )
				return
					false;

			foreach ( var key in GetAttributesDictKeys() )
			{
				var value = this[ key ];
				// The value is cast to IList, so a field with this suffix must hold a list of
				// EntityBase.
				if ( key.EndsWith( "_List", StringComparison.Ordinal ) )
				{
					if ( IsListEqual( (System.Collections.IList)value, (System.Collections.IList)e[ key ] ) )
						continue;
					return false;
				}

				// For reference types without an Equals override, this is reference equality; two
				// null values count as equal.
				if ( value != null )
				{
					if ( value.Equals( e[ key ] ) )
						continue;
					return false;
				}

				if ( e[ key ] != null )
					return false;
			}

			return true;
		}

		private bool IsListEqual( System.Collections.IList list, System.Collections.IList list2 )
		{
			// Items are compared pairwise in order, so [A, B] and [B, A] differ unless
			// A.SameAs(B).
			if ( list.Count != list2.Count )
				return false;

			for ( int i = 0; i < list.Count; i++ )
			{
				if ( !( (EntityBase)list[ i ] ).SameAs( (EntityBase)list2[ i ] ) )
					return false;
			}
			return true;
		}

		#region === serialization ===

		public override string ToString() => GetXML();

		/// <summary>
		/// Starts from a new document, so the returned XML has this entity's element as its root.
		/// </summary>
		public string GetXML()
		{
			var xd = new XmlDocument();
			AppendToXmlElement( xd );
			return xd.InnerXml;
		}

		public void AppendToXmlElement( XmlNode parentElement )
		{
			var doc = parentElement as XmlDocument;
			if ( doc == null )
				doc = parentElement.OwnerDocument;

			// The element is named after the runtime type name. Each attribute, system slots
			// included, becomes a child element. '$' is replaced with '_' because '$' is not
			// allowed in XML names.
			var xElement = doc.CreateElement( GetType().Name );
			parentElement.AppendChild( xElement );
			foreach ( var attributeName in GetAttributesDictKeys( true ) )
			{
				var value = this[ attributeName ];

				var valueElt = doc.CreateElement( attributeName.Replace( '$', '_' ) );
				xElement.AppendChild( valueElt );

				// For list fields, each item is nested recursively inside the field's element.
				// Other fields write isNull="true" for null, or the value's ToString() text
				// otherwise.
				if ( attributeName.EndsWith( "_List", StringComparison.Ordinal ) )
				{
					foreach ( EntityBase item in (System.Collections.IList)value )
						item.AppendToXmlElement( valueElt );
					continue;
				}

				if ( value == null )
					valueElt.SetAttribute( "isNull", "true" );
				else
					valueElt.InnerText = value.ToString();
			}
		}
#endregion === serialization ===

		/// <summary>
		/// Does nothing here; derived classes can override it.
		/// </summary>
		protected internal virtual void AfterLoad()
		{ }


		/// <summary>
		/// Fixed layout of the system slots at the start of every values array.
		/// </summary>
		private enum Fld
		{
			_State = 0,
			_DirtyFields,
			NextFldNum
		}


#region === direct access ops ===
		object[] IDirectFieldAccess.vals => _values;

		/// <summary>
		/// Direct slot access is reported usable only while no dynamic attribute dictionary exists.
		/// </summary>
		bool IDirectFieldAccess.CanUse => _dynAttributes == null;

		object IDirectFieldAccess.GetVal( int pos ) => _values[ pos ];
		int IDirectFieldAccess.FindPos( string attrName ) => _EAD.TryGetValue( attrName, out int result ) ? result : -1;
#endregion === direct access ops ===

		/// <summary>
		/// The new entity's constructor allocates its own child lists. Those lists are saved, then
		/// every slot is copied across, which would make both entities share the source lists. The
		/// saved lists are put back and filled with clones of each source child. Other reference
		/// values are copied as references, so they are shared between the source and the clone.
		/// </summary>
		public object Clone()
		{
			// Create a new entity
			var newEnt = _EAD.Ctor.Invoke() as EntityBase;

			// Save States
			var saveChildren = _noChildren;
			var saveChildPositions = _EAD._Creators;
			if ( saveChildPositions.Count != 0 )
			{
				saveChildren = new object[ saveChildPositions.Count ];

				for ( int i = 0; i != saveChildren.Length; i++ )
				{
					saveChildren[ i ] = newEnt._values[ saveChildPositions[ i ] ];
				}
			}

			// Copy all fields
			Array.Copy( _values, newEnt._values, _values.Length );
			// The clone gets its own copy of the dirty-field set, so writes to it leave the source clean
			var dirty = GetDirtyFildsInternal();
			newEnt._values[ (int)Fld._DirtyFields ] = dirty == null ? null : new HashSet<string>( dirty, StringComparer.OrdinalIgnoreCase );

			// Restore states
			for ( int i = 0; i != saveChildren.Length; i++ )
			{
				newEnt._values[ saveChildPositions[ i ] ] = saveChildren[ i ];
			}

			// Clone children lists
			foreach ( var pos in saveChildPositions )
			{
				// Requires the new entity's constructor to have placed a list at every creator
				// position.
				var thisChildren = (System.Collections.IList)newEnt._values[ pos ];

				foreach ( ICloneable childEnt in (System.Collections.IList)_values[ pos ] )
				{
					thisChildren.Add( childEnt.Clone() );
				}
			}

			return newEnt;
		}

		#region Dynamd

#nullable enable

		/// <summary>
		/// Shared empty array that lets Clone skip allocating when a type has no child-list slots.
		/// </summary>
		private static readonly object[] _noChildren = new object[ 0 ];
		/// <summary>
		/// Per-type cache of descriptor collections; every read and write takes a lock on it.
		/// </summary>
		private static readonly Dictionary<Type, PropertyDescriptorCollection> known = new();

		/// <summary>
		/// Монтирует PDC
		/// </summary>
		public static PropertyDescriptorCollection MountPD( Type who )
		{
			// Uses type-level reflection descriptors rather than an instance, so this does not
			// call back into GetProperties below. The result is wrapped in PathPDC and overwrites
			// any earlier cache entry.
			var raw = TypeDescriptor.GetProperties( who );

			var array = new PropertyDescriptor[ raw.Count ];
			raw.CopyTo( array, 0 );

			var dspd = new PathPDC( array );

			lock ( known )
				known[ who ] = dspd;

			return dspd;
		}

		/// <summary>
		/// The calls that pass true skip custom type descriptors, so they do not loop back into
		/// this implementation.
		/// </summary>
		AttributeCollection ICustomTypeDescriptor.GetAttributes() => TypeDescriptor.GetAttributes( this, true );
		string? ICustomTypeDescriptor.GetClassName() => TypeDescriptor.GetClassName( this, true );
		string? ICustomTypeDescriptor.GetComponentName() => TypeDescriptor.GetComponentName( this, true );
		TypeConverter? ICustomTypeDescriptor.GetConverter() => TypeDescriptor.GetConverter( this, true );
		EventDescriptor? ICustomTypeDescriptor.GetDefaultEvent() => TypeDescriptor.GetDefaultEvent( this, true );
		PropertyDescriptor? ICustomTypeDescriptor.GetDefaultProperty() => TypeDescriptor.GetDefaultProperty( this, true );
		object? ICustomTypeDescriptor.GetEditor( Type editorBaseType ) => TypeDescriptor.GetEditor( this, editorBaseType );
		EventDescriptorCollection ICustomTypeDescriptor.GetEvents( Attribute[]? attributes ) => TypeDescriptor.GetEvents( this, attributes );
		EventDescriptorCollection ICustomTypeDescriptor.GetEvents() => TypeDescriptor.GetEvents( this, true );
		/// <summary>
		/// The attribute filter is ignored; the same collection as the unfiltered call is returned.
		/// </summary>
		PropertyDescriptorCollection ICustomTypeDescriptor.GetProperties( Attribute[]? attributes ) => ( this as ICustomTypeDescriptor ).GetProperties();
		PropertyDescriptorCollection ICustomTypeDescriptor.GetProperties()
		{
			// The first request for a type builds and caches its descriptors, and later requests
			// reuse them; the cache is read under the same lock as its writes.
			PropertyDescriptorCollection? pdc;
			lock ( known )
				known.TryGetValue( GetType(), out pdc );
			// Two threads can both miss the cache and each build a collection; the one stored last
			// stays in the cache.
			if ( pdc == null )
				pdc = MountPD( GetType() );
			return pdc;
		}

		/// <summary>
		/// The descriptors read and write values on this entity itself.
		/// </summary>
		object? ICustomTypeDescriptor.GetPropertyOwner( PropertyDescriptor? pd ) => this;
#nullable disable

		#endregion

	}
}
