/*
 * WideOrbit connection settings and the delay between commands, serialized under an XML root
 * element named WideOrbit.
 */
using System;
using System.Xml.Serialization;

namespace GARVEVEX
{
	[XmlRoot("WideOrbit")]
	public class StationConfigurationWideOrbit
	{
		public String StationId;
		public String Hostname;
		public String port;
		public uint DelayBetweenCommandsMS;
	}
}
