/*
 * Supplies an ISensorPosition whose X and Y encoder positions are always zero.
 */
namespace TeldeRa
{
    public class DummySensorEncoderPos : ISensorPosition
    {
        public double GetXEncoderPosition()
        {
            return 0.0;
        }

        public double GetYEncoderPosition()
        {
            return 0.0;
        }
    }
}
