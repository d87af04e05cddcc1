/*
 * Image feature that stores one byte followed by its bitwise complement at StartByteOffset. The
 * parameterless constructor places it at 0x1FFFF800 with default value 0 and length 2.
 */
using System;
using DataIO.Viper.DriverInterface.Driver;
using DataIO.Viper.DriverInterface.Driver.SpecialFeature;

namespace AlgoMSPM0C
{

    public class ImageSpecialFeatureInv : ImageSpecialFeature
    {
        public ImageSpecialFeatureInv()
            : base((byte)0, 0x1FFFF800, 2)
        {
        }

        public ImageSpecialFeatureInv(object defaultValue, long startByteOffset, long byteLength)
            : base(defaultValue, startByteOffset, byteLength)
        {
        }

        protected override DataBuffer GetData(object newValue)
        {
            // Example: 0x12 yields { 0x12, 0xED }. The unboxing cast requires newValue to be a
            // boxed byte.
            byte newByteValue = (byte)newValue;
            byte invValue = (byte)(~newByteValue);
            byte[] newFeatureData = { newByteValue, invValue };

            DataBuffer featureDataBuffer = new DataBuffer(StartByteOffset, newFeatureData);

            return featureDataBuffer;
        }

        public override void SetValue(byte[] newValue)
        {
            // The length must equal ByteLength, but only the first byte is kept; GetData rebuilds
            // the complement from it.
            if (newValue.Length != ByteLength)
            {
                throw new ArgumentException("new value must be same as byte length");
            }
            Value = newValue[0];
        }

    }//---------End of ImageSpecialFeatureInv class

}//-----------End of file
