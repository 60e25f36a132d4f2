/*
 * Stand-in for the router scanner driver: no scanner or serial device is on these machines. A
 * measurement dwells as a scan step takes and computes a level from the scanner and frequency, so
 * the agent's jobs run from start to end.
 */
using System;
using System.Globalization;
using System.Threading;

namespace Fendavel.RtrAgent
{
    public class TRtrAgent
    {
        private double m_LastFrequency;

        public double Measure(Guid scannerID, double frequency)
        {
            Thread.Sleep(50);
            m_LastFrequency = frequency;
            return -40 - frequency % 37 - (scannerID.GetHashCode() & 15);
        }

        public string ReadStatus(string comPort)
        {
            return comPort + " ready";
        }

        public string ReadExtData()
        {
            return "last frequency " + m_LastFrequency.ToString(CultureInfo.InvariantCulture) + " MHz";
        }

        public string ReadDeviceInfo()
        {
            return "router scanner stand-in";
        }
    }
}
