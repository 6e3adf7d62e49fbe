namespace Amazon.S3
{
	/// <summary>
	/// The S3 regions offered for an adapter, in the order of the wizard's endpoint list, which
	/// casts its selected index to this enum.
	/// </summary>
	public enum LocationEnum
	{
		USStandard,
		USWestNorthernCalifornia,
		AsiaPacificSingapore,
		EUIreland,
	}
}
