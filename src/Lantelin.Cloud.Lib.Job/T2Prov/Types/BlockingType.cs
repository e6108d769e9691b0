/*
 * Defines three blocking options; BlockOutsideEU is zero, so it is the default value.
 */
namespace Lantelin.Cloud.Lib.Job.T2Prov.Types
{
	public enum BlockingType
	{
		BlockOutsideEU = 0,
		/// <summary>
		/// Implicitly numbered 1, and NoBlock 2.
		/// </summary>
		BlockSat,
		NoBlock
	}
}
