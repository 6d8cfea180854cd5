/*
 * Describes one file in a backup, holding its versions and restore options, and tells bound
 * listeners when its tri-state check mark changes. Sorting puts longer paths first and files
 * without a path last.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.Serialization;

namespace Common.Backup
{
	[ Serializable()]
	[ DataContract()]
	public class BackupFile : BackupItemBase, IComparable<BackupFile>, INotifyPropertyChanged
	{
		public bool IsSelected{ get; set; }

		public bool IsEnabled{ get; set; }

		public string Extension{ get; set; }

		private bool? _isChecked = false;
		public bool? IsChecked
		{
			get 
			{
				return _isChecked;
			}
			set
			{
				_isChecked = value;
				// Raised on every assignment, even when the value is unchanged.
				OnPropertyChanged( "IsChecked" );
			}
		}

		private void OnPropertyChanged( string prop )
		{
			if( PropertyChanged != null )
			{
				PropertyChanged( this, new PropertyChangedEventArgs( prop ) );
			}
		}
		
		public event PropertyChangedEventHandler PropertyChanged;

		public BackupFile()
		{
			Versions = new List<BackupFileVersion>();
			Type = BackupItemType.File;
			IsEnabled = true;
			OnRestore = false;
		}

		/// <summary>
		/// Scans once for the highest Number; on ties the first one found wins, and null or empty
		/// Versions gives null.
		/// </summary>
		public BackupFileVersion TopVersion()
		{
			if( Versions == null || Versions.Count == 0 )
				return null;

			BackupFileVersion tf = null;
			foreach ( BackupFileVersion v in Versions )
			{
				if ( tf == null || v.Number > tf.Number )
					tf = v;
			}

			return tf;
		}

		public List<BackupFileVersion> Versions{ get; set; }

		public int SelectedVersion{ get; set; }

		public bool OnRestore{ get; set; }

		public string PathToRestore{ get; set; }

		public bool RewriteOriginal{ get; set; }

		public int CompareTo(BackupFile other)
		{
			if( other == null )
			{
				return -1;
			}
			// A file with no path sorts after any file with one; two pathless files compare equal.
			if( string.IsNullOrEmpty( Path ) ) return !string.IsNullOrEmpty( other.Path ) ? 1 : 0;
			if( string.IsNullOrEmpty( other.Path ) )
{
				return -1;
			}
			// Longer paths sort first: this "a/b/c" (5) against "a/b" (3) gives 3 - 5 = -2.
			return other.Path.Length - Path.Length;
		}
	}
}
