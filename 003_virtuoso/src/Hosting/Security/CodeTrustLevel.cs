using System;
using System.Linq;

namespace Virtuoso.Hosting.Security
{
	//
	// Summary:
	//     Defines named permission sets, which specify the policy trust level for an
	//     application.
	
	[Serializable]
	public enum CodeTrustLevel
	{
		// Summary:
		//     No permissions. No trust. No access at all.
		None = 0,
		//
		// Summary:
		//     The "hosted" permission set. Intended to be used with extensions that may
		//     be downloaded from untrusted sources (e.g. on a public server)
		LowTrust = 1,
		//
		// Summary:
		//     The "vos" permission set. This is the most restrictive set intented to be
		//     used with extensions developed internally for VOS application that have to
		//     be distributed.
		MediumTrust = 2,
		//
		// Summary:
		//     The "Internet" permission set.
		HighTrust = 3,
		//
		// Summary:
		//     The "FullTrust" permission set.
		FullTrust = 4,
	}
}
