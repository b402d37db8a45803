/*
 * Wraps a random number generator. Initialize takes an integer seed and a generator type, Reset
 * takes no arguments, and GetValue returns a double for a distribution passed as a string.
 */
namespace ESRI.ArcGIS.Geoprocessing
{

	using System;
	using System.Runtime.InteropServices;


	[Guid("F6ADCF0E-13BB-4CD9-B6C6-630FFCC8052B")]
	[ComImport]
	[TypeLibType(TypeLibTypeFlags.FOleAutomation)]
	[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
	public interface IGPRandomNumberGenerator
	{
		void Initialize([In] int Seed, [In] esriRandomNumberGeneratorType Type);
		void Reset();
		double GetValue([In, MarshalAs(UnmanagedType.BStr)] string distribution);
	}
}
