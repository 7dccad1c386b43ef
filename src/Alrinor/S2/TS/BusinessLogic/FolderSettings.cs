/*
 * Holds the folders and file-name parts for saved pictures, and keeps the example file name in
 * step with them: setting PictureNewFileName or PictureNumber rebuilds PictureExampleFileName from
 * those two values. Both folders start at the system temp path. Only PictureNumber raises
 * PropertyChanged, and the event is sent to the synchronization context captured when the object
 * was built.
 */
using System;
using System.ComponentModel;
using System.Threading;
using System.IO;

namespace Alrinor.S2.TS.BusinessLogic
{
	public class FolderSettings : INotifyPropertyChanged
	{
		private string dNGPictureFolder;
		private string jPGPictureFolder;
		private string pictureExampleFileName;
		private string pictureNewFileName;
		private int pictureNumber;
		private string pictureOrgFileName;
		private SynchronizationContext syncContext;

		public event PropertyChangedEventHandler PropertyChanged;

		public FolderSettings ()
		{
			dNGPictureFolder = Path.GetTempPath ();
			jPGPictureFolder = Path.GetTempPath ();
			syncContext = SynchronizationContext.Current;
		}

		public string DNGPictureFolder
		{
			get { return dNGPictureFolder; }
			set { dNGPictureFolder = value; }			
		}

		public string JPGPictureFolder
		{
			get { return jPGPictureFolder; }
			set { jPGPictureFolder = value; }
		}

		public string PictureExampleFileName
		{
			get { return pictureExampleFileName; }
			set { pictureExampleFileName = value; }
		}

		public string PictureNewFileName
		{
			get { return pictureNewFileName; }
			set
			{ 
				pictureNewFileName = value;
				GetNewFileName ();
			}
		}

		public int PictureNumber
		{
			get { return pictureNumber; }
			set 
			{ 
				pictureNumber = value;
				OnPropertyChanged (new PropertyChangedEventArgs ("PictureNumber"));
				GetNewFileName ();
			}
		}

		public string PictureOrgFileName
		{
			get { return pictureOrgFileName; }
			set { pictureOrgFileName = value; }
		}

		private void GetNewFileName ()
		{
			// Pads the number to at least five digits, e.g. "IMG" and 42 give "IMG00042"; a longer
			// number such as 123456 is kept whole.
			PictureExampleFileName = PictureNewFileName + PictureNumber.ToString ().PadLeft (5, '0');

		}

		private void OnPropertyChanged (PropertyChangedEventArgs e)
		{
			// On any other thread the call is posted to the captured context and comes back here
			// there, so handlers run on the constructing thread.
			if ( syncContext == SynchronizationContext.Current )
				{
				if ( PropertyChanged != null )
					PropertyChanged ( this, e );
				}
			else
				syncContext.Post ( (m) => OnPropertyChanged( e ), null );
		}

	}
}
