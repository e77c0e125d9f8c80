/*
 * Image special feature that keeps its byte value in reversed order. The parameterless constructor
 * covers the ID code field, ID_CODE_LENGTH bytes at ID_OFFSET, with a zeroed default. SetValue
 * stores a reversed copy as Value, and GetData places a reversed copy into a DataBuffer at
 * StartByteOffset; for example, 01 02 03 becomes 03 02 01.
 */
using AlgoPhy;
using DataIO.Viper.DriverInterface.Driver;
using DataIO.Viper.DriverInterface.Driver.SpecialFeature;
using DataIO.Viper.DriverInterface.ViperApi;
using System;
using System.Runtime.Serialization.Json;
using DataIO.Viper.DriverBase.Driver;

namespace AlgoRtcRh850Rv40F.Rh850Std
{
    public class ImageSpecialFeatureReversedByteArray : ImageSpecialFeature
    {
        public ImageSpecialFeatureReversedByteArray() : base(new byte[Rh850Rv40FConst.ID_CODE_LENGTH], Rh850Rv40FConst.ID_OFFSET, Rh850Rv40FConst.ID_CODE_LENGTH)
        {            
        }

        public ImageSpecialFeatureReversedByteArray(object defaultValue, long startByteOffset, long byteLength) :
            base(defaultValue, startByteOffset, byteLength)
        {            
        }

        /// <summary>
        /// newValue must be a byte array of at least ByteLength bytes; the cast or indexing throws
        /// otherwise. With a longer array, only its first ByteLength bytes are reversed.
        /// </summary>
        protected override DataBuffer GetData(object newValue)
        {
            // Reverse bytes
            byte[] reversedValue = new byte[ByteLength];

            for (int loop = 0; loop < ByteLength; loop++)
            {
                reversedValue[loop] = ((byte[])newValue)[ByteLength - 1 - loop];
            }

            return new DataBuffer(StartByteOffset, reversedValue);
        }

        /// <summary>
        /// Unlike GetData, this requires exactly ByteLength bytes and throws ArgumentException for
        /// any other length.
        /// </summary>
        public override void SetValue(byte[] newValue)
        {
            if (newValue.Length != ByteLength)
                throw new ArgumentException("new value must be same as byte length");

            // Reverse bytes
            byte[] reversedValue = new byte[ByteLength];

            for (int loop = 0; loop < ByteLength; loop++)
            {
                reversedValue[loop] = newValue[ByteLength - 1 - loop];                
            }
            Value = reversedValue;
        }
    }
}
