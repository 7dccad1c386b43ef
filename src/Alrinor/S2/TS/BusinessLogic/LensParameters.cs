/*
 * Presents a raw lens parameter block as typed properties, each reading or writing a fixed byte
 * offset in one shared array with BitConverter, so multi-byte fields follow the machine's byte
 * order. Aperture fields hold Int16 codes, which are turned into f-numbers through the
 * ApertureConverter table of CameraValueConverter. UpdateSettings takes a fresh block, raises
 * PropertyChanged for each public property whose value differs, and then adopts the new array.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.ComponentModel;
using System.Reflection;

namespace Alrinor.S2.TS.BusinessLogic
{
    public class LensParameters : INotifyPropertyChanged
    { 
        CameraValueConverter cameraValueConverter;
        byte[] rawParameters;

        #region ctor
        /// <summary>
        /// A zeroed 100-byte block; the highest byte used is 84, the last byte of FocusPositionMax.
        /// </summary>
        public LensParameters()
        {
            rawParameters = new byte[100];
            cameraValueConverter = new CameraValueConverter();
        }

        /// <summary>
        /// Keeps the caller's array itself, so setters write into it and any later change to it
        /// shows through the properties.
        /// </summary>
        public LensParameters( byte[] rawParameters )
        {
            this.rawParameters = rawParameters;
            cameraValueConverter = new CameraValueConverter();
        }
        #endregion

        public byte ApertureSteps
        {
            get { return rawParameters[72]; }
            set { rawParameters[72] = value; }
        }

        public double CloseApertureValue
        {
            get
            {
                // Searches linearly for the key whose code equals the Int16 at bytes 70-71; an
                // unknown code yields 0.
                foreach ( KeyValuePair<double, Int16> v in cameraValueConverter.ApertureConverter )
                {
                    if ( v.Value == BitConverter.ToInt16( rawParameters, 70 ) )
                        return v.Key;
                }

                return 0;
            }

            set
            {
                // Zero, which the getter gives for an unknown code, is ignored and leaves the stored
                // code as it is.
                if ( value == 0 )
                    return;

                // Rounded to one decimal to match the dictionary keys, e.g. 5.6000001 becomes 5.6;
                // any other value with no key throws KeyNotFoundException.
                byte[] data = BitConverter.GetBytes( cameraValueConverter.ApertureConverter[Math.Round(value,1)] );
                data.CopyTo( rawParameters, 70 );
            }
        }
        
        public byte CorrectionDataVersion
        {
            get { return rawParameters[67]; }
            set { rawParameters[67] = value; }
        }

        public byte FirmwareVersion
        {
            get { return rawParameters[66]; }
            set { rawParameters[66] = value; }
        }

        /// <summary>
        /// Stored in bytes 75-76; FocalLengthMin uses bytes 73-74.
        /// </summary>
        public UInt16 FocalLengthMax
        {
            get { return BitConverter.ToUInt16( rawParameters, 75 ); }
            set 
            {
                byte[] data = BitConverter.GetBytes( value );
                data.CopyTo( rawParameters, 75 );
            }
        }

		public UInt16 FocalLengthMin
        {
            get { return BitConverter.ToUInt16( rawParameters, 73 ); }
            set 
            {
                byte[] data = BitConverter.GetBytes( value );
                data.CopyTo( rawParameters, 73 );
            }
        }

        public UInt32 FocusPositionMax
        {
            get 
            {
                // Bytes 81-84 hold the maximum and bytes 77-80 the minimum. A maximum below the
                // minimum, e.g. max 200 with min 500, reads as UInt32.MaxValue, while the setter
                // stores any value unchecked.
                UInt32 tempMax = BitConverter.ToUInt32( rawParameters, 81 );
                UInt32 tempMin = BitConverter.ToUInt32( rawParameters, 77 );

                if ( tempMax >= tempMin )
                    return tempMax;
                else
                    return UInt32.MaxValue;
            }

            set 
            {
                byte[] data = BitConverter.GetBytes( value );
                data.CopyTo( rawParameters, 81 );
            }
        }

        public UInt32 FocusPositionMin
        {
            get { return BitConverter.ToUInt32( rawParameters, 77 ); }
            set 
            {
                byte[] data = BitConverter.GetBytes( value );
                data.CopyTo( rawParameters, 77 );
            }
        }

        public bool LensConnected
        {
            // Only a byte of exactly 1 counts as connected; 2 or any other value reads false.
            get { return ( rawParameters[0] == 1 ); }
            set 
            {
                if ( value )
                    rawParameters[0] = 1;
                else
                    rawParameters[0] = 0;
            }            
        }

        public UInt32 LensSerialNumber
        {
            get { return BitConverter.ToUInt32( rawParameters, 62 ); }
            set 
            {
                byte[] data = BitConverter.GetBytes( value );
                data.CopyTo( rawParameters, 62 );
            }
        }

        public byte LensType
        {
            get { return rawParameters[61]; }
            set { rawParameters[61] = value; }
        }

        public string LensTypeName
        {
            // Returns all 60 bytes from offset 1, so unused zero bytes appear in the string as
            // '\0' characters rather than being trimmed.
            get { return Encoding.ASCII.GetString( rawParameters, 1, 60 ); }
            set 
            { 
                // Encodes exactly the first 60 characters, so the value must be at least 60
                // characters long or GetBytes throws ArgumentOutOfRangeException.
                Encoding.ASCII.GetBytes( value, 0, 60, rawParameters, 1 );
            }
        }

        public double OpenApertureValue
        {
            get
            {
                // Uses the same lookup as CloseApertureValue, but on the code at bytes 68-69.
                foreach ( KeyValuePair<double, Int16> v in cameraValueConverter.ApertureConverter )
                {
                    if ( v.Value == BitConverter.ToInt16( rawParameters, 68 ) )
                        return v.Key;
                }

                return 0;
            }

            set
            {
                // Zero is ignored, as for CloseApertureValue.
                if ( value == 0 )
                    return;

                byte[] data = BitConverter.GetBytes( cameraValueConverter.ApertureConverter[Math.Round( value, 1 )] );
                data.CopyTo( rawParameters, 68 );
            }
        }

        public byte[] RawParameters
        {
            // Hands out the live buffer, not a copy; writes made through it bypass the setters and
            // raise no event.
            get { return rawParameters; }
            set { rawParameters = value; }
        }

        #region INotifyPropertyChanged members
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Called only from UpdateSettings; the property setters raise no event.
        /// </summary>
        private void OnPropertyChanged( PropertyChangedEventArgs e )
        {
            if ( PropertyChanged != null )
                PropertyChanged( this, e );
        }
        #endregion

        internal void UpdateSettings( byte[] rawParameters )
        {
            // Wrapping the new array gives a second object whose getters decode it the same way,
            // so each property can be compared value for value.
            LensParameters newParameters = new LensParameters( rawParameters );

            PropertyInfo[] propInfo = newParameters.GetType().GetProperties( BindingFlags.Instance | BindingFlags.Public );
            foreach ( PropertyInfo pi in propInfo )
            {
                // Values are compared with Equals on the boxed results; RawParameters is itself
                // one of the public properties and is compared by array reference.
                if ( pi.GetValue( this, null ).Equals( pi.GetValue( newParameters, null ) ) == false )
                {
                    pi.SetValue( this, pi.GetValue( newParameters, null ), null );
                    OnPropertyChanged( new PropertyChangedEventArgs( pi.Name ) );
                }
            }

            // Whatever the setters wrote, this leaves the object wrapping the passed array itself
            // rather than the old buffer.
            this.rawParameters = rawParameters;
        }
    } // class LensParameters
}
