using System;
using System.Security;
using System.Security.Permissions;
using System.Runtime.Serialization;
using System.Globalization;

namespace Virtuoso.Hosting.Security
{
	/// <summary>
	/// Implements a permission set with a custom level of trust.
	/// </summary>
	[Serializable]
	public sealed class CodeIdentityPermission : CodeAccessPermission, IUnrestrictedPermission
	{
		/// <summary>
		/// With PermissionState.None this field keeps its default value; only the Unrestricted
		/// state sets it explicitly.
		/// </summary>
		CodeTrustLevel _level;

		/// <summary>
		/// Used only by Create, which assigns the level directly through an object initializer.
		/// </summary>
		CodeIdentityPermission ()
		{
		}

		public CodeIdentityPermission (PermissionState state)
		{
			if (state == PermissionState.Unrestricted)
				_level = CodeTrustLevel.FullTrust;
			else if (state != PermissionState.None)
				throw new ArgumentException (SR.Untranslated ("Invalid permission state"), "state");
		}
		
		public CodeIdentityPermission (CodeTrustLevel level)
		{
			_level = level;
		}

		public override string ToString ()
		{
			return ToXml ().ToString ();
		}

		CodeIdentityPermission VerifyTypeMatch (IPermission target)
		{
			if (this.GetType () != target.GetType ())
				throw new ArgumentException (SR.Untranslated ("target must be of the {0} type", GetType ().FullName), "target");

			return (CodeIdentityPermission) target;
		}

		internal static CodeIdentityPermission Create (CodeTrustLevel level)
		{
			return new CodeIdentityPermission () { _level = level };
		}

		[OnDeserialized]
		void OnDeserialized (StreamingContext ctx)
		{
			// Any streaming state other than CrossAppDomain or Clone drops the level to None, so
			// data restored from a file or other persisted stream never carries trust.
			if ((ctx.State & ~ (StreamingContextStates.CrossAppDomain|StreamingContextStates.Clone)) != 0)
				_level = CodeTrustLevel.None;
		}


		/// <summary>
		/// Intersects the current instance with a target object.
		/// </summary>
		/// <param name="target">The target to intersect the instance with.</param>
		/// <returns>
		/// The intersection of the current permission instance and
		/// the specified target; or null, if the intersection is empty.
		/// </returns>
		public override IPermission Intersect (IPermission target)
		{
			if (target == null)
				return null;

			CodeIdentityPermission perm = VerifyTypeMatch (target);


			// Relies on the enum values rising with trust: intersecting LowTrust with FullTrust
			// gives LowTrust.
			CodeTrustLevel level = (CodeTrustLevel) Math.Min ((int) _level, (int) perm._level);

			// An empty intersection is reported as null, as the Intersect contract requires.
			if (level == CodeTrustLevel.None)
				return null;

			return CodeIdentityPermission.Create (level);
		}

		/// <summary>
		/// Determines whether the instance is a subset of the specified permission.
		/// </summary>
		/// <param name="target">The permission to test for the subset condition.</param>
		/// <returns>
		///   <see langword="true"/> if the instance is a subset of the specified
		///   permission; otherwise, <see langword="false"/>.
		/// </returns>
		public override bool IsSubsetOf (IPermission target)
		{
			// A null target counts as an empty permission, so only a None level is a subset of it.
			if (target == null)
				return _level == CodeTrustLevel.None;

			CodeIdentityPermission perm = VerifyTypeMatch (target);

			return _level <= perm._level;
		}

		/// <summary>
		/// Returns a permission that is the union of the current permission
		/// and the specified permission.
		///</summary>
		///
		/// <param name="target">A permission to combine with the current permission.</param>
		///
		/// <returns>
		/// A new permission that represents the union of the current permission
		/// and the specified permission.
		/// </returns>
		public override IPermission Union (IPermission target)
		{
			if (target == null)
				return this.Copy ();

			CodeIdentityPermission perm = VerifyTypeMatch (target);

			// Unlike Intersect, this never returns null, even when both levels are None.
			return CodeIdentityPermission.Create  ((CodeTrustLevel) Math.Max ((int) _level, (int) perm._level));
		}

		/// <summary>
		/// Creates and returns an identical copy of the current permission instance.
		/// </summary>
		///
		/// <returns>
		/// A copy of the current permission instance.
		/// </returns>
		public override IPermission Copy ()
		{
			return CodeIdentityPermission.Create (_level);
		}


		/// <summary>
		/// Reconstructs a security object with a specified state from an XML encoding.
		/// </summary>
		///
		/// <param name="e">The XML encoding to use to reconstruct the security object.</param>
		public override void FromXml (SecurityElement e)
		{
			bool unrestricted = false;

			// Reset first so that attributes missing from the element leave None rather than the
			// previous state.
			_level = CodeTrustLevel.None;

			string s = (string) e.Attributes ["Unrestricted"];
			if (s != null)
				unrestricted = Convert.ToBoolean (s, CultureInfo.InvariantCulture);

			// Unrestricted takes precedence, and any Level attribute is then ignored.
			if (unrestricted) {
				_level = CodeTrustLevel.FullTrust;
				return;
			}

			s = (string) e.Attributes ["Level"];
			// Parsing ignores case and also accepts numeric strings; an unknown name throws
			// ArgumentException.
			if (s != null)
				_level = (CodeTrustLevel)Convert.ToInt32 (Enum.Parse (typeof (CodeTrustLevel), s, true), CultureInfo.InvariantCulture);
		}

		/// <summary>
		/// Creates an XML encoding of the security object and its current state.
		/// </summary>
		///
		/// <returns>
		/// An XML encoding of the security object, including any state information.
		/// </returns>
		public override SecurityElement ToXml ()
		{
			SecurityElement esd = new SecurityElement ("IPermission");

			// Double quotes are swapped for single quotes so the type name can sit inside an XML
			// attribute.
			esd.AddAttribute ("class", GetType ().AssemblyQualifiedName.Replace ('"', '\''));
			esd.AddAttribute ("version", "1");

			if (IsUnrestricted ())
				esd.AddAttribute ("Unrestricted", "true");
			else
				esd.AddAttribute ("Level", Enum.Format (typeof(CodeTrustLevel), _level, "G"));

			return esd;
		}

		public bool IsUnrestricted ()
		{
			// Any level at or above FullTrust counts as unrestricted, so ToXml writes it as
			// Unrestricted and FromXml reads it back as FullTrust.
			return _level >= CodeTrustLevel.FullTrust;
		}
	}
}
