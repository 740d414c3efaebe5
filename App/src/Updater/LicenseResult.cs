/*
 * Holds the result of a license check, an update policy and a package, with value equality,
 * copying, deconstruction and a text form in the manner of a C# record. Equality and the hash
 * compare the exact runtime type and both fields. The policy can be replaced after construction,
 * while the package is fixed at construction or initialization.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Runtime.CompilerServices;
using App.Text;
namespace Updater
{
	public sealed class LicenseResult : IEquatable<LicenseResult>
	{
		private UpdatePolicy policy;

		private readonly PackageInfo tool;

		public LicenseResult(UpdatePolicy policy, PackageInfo tool)
		{
			this.policy = policy;
			this.tool = tool;
		}

		private Type EqualityContract => typeof(LicenseResult);

		public UpdatePolicy GetPolicy()
		{
			return policy;
		}

		public void SetPolicy(UpdatePolicy policy)
		{
			this.policy = policy;
		}

		public PackageInfo Tool
		{
			get
			{
				return tool;
			}
			init
			{
				tool = value;
			}
		}

		public override string ToString()
		{
			StringBuilder builder = new StringBuilder();
			builder.Append(StringTable.o());
			builder.Append(StringTable.k());
			// PrintMembers always returns true, so a space always comes before the closing brace.
			if (PrintMembers(builder))
			{
				builder.Append(' ');
			}
			builder.Append('}');
			return builder.ToString();
		}

		private bool PrintMembers(StringBuilder builder)
		{
			// Throws when the stack is nearly used up, guarding against deep recursion through the
			// members' own ToString calls.
			RuntimeHelpers.EnsureSufficientExecutionStack();
			builder.Append(StringTable.P());
			builder.Append(GetPolicy());
			builder.Append(StringTable.p());
			builder.Append(Tool);
			return true;
		}

		public static bool operator !=(LicenseResult left, LicenseResult right)
		{
			return !(left == right);
		}

		public static bool operator ==(LicenseResult left, LicenseResult right)
		{
			// Two nulls are equal, and a null left with a non-null right is unequal without
			// calling Equals.
			return ((object)left == right) || ((object)left != null && left.Equals(right));
		}

		public override int GetHashCode()
		{
			// Because policy can be set, the hash changes after SetPolicy stores a value that
			// compares differently.
			return (EqualityComparer<Type>.Default.GetHashCode(EqualityContract) * -1521134295 + EqualityComparer<UpdatePolicy>.Default.GetHashCode(policy)) * -1521134295 + EqualityComparer<PackageInfo>.Default.GetHashCode(tool);
		}

		public override bool Equals(object? obj)
		{
			return Equals(obj as LicenseResult);
		}

		public bool Equals(LicenseResult? other)
		{
			return (object)this == other || ((object)other != null && EqualityContract == other.EqualityContract && EqualityComparer<UpdatePolicy>.Default.Equals(policy, other.policy) && EqualityComparer<PackageInfo>.Default.Equals(tool, other.tool));
		}

		public LicenseResult Clone()
		{
			return new LicenseResult(this);
		}

		/// <summary>
		/// Assigns the same two field values, so the copy equals the original.
		/// </summary>
		private LicenseResult(LicenseResult original)
		{
			policy = original.policy;
			tool = original.tool;
		}

		public void Deconstruct(out UpdatePolicy policy, out PackageInfo tool)
		{
			policy = GetPolicy();
			tool = Tool;
		}
	}
}
