using System;
using System.Collections.Generic;
using System.Text;
using System.Runtime.CompilerServices;
using App.Text;
namespace Updater
{
	public sealed class LicenseResult : IEquatable<LicenseResult>
	{
		private UpdatePolicy licenseInfo;

		private readonly PackageInfo product;

		public LicenseResult(UpdatePolicy policy, PackageInfo Tool)
		{
			licenseInfo = policy;
			product = Tool;
		}

		private Type EqualityContract => typeof(LicenseResult);

		public UpdatePolicy GetLicenseInfo()
		{
			return licenseInfo;
		}

		public void SetLicenseInfo(UpdatePolicy policy)
		{
			licenseInfo = policy;
		}

		public PackageInfo Product
		{
			get
			{
				return product;
			}
			init
			{
				product = value;
			}
		}

		public override string ToString()
		{
			StringBuilder builder = new StringBuilder();
			builder.Append(StringTable.o());
			builder.Append(StringTable.k());
			// PrintMembers always returns true, so a space is always written before the closing
			// brace.
			if (PrintMembers(builder))
			{
				builder.Append(' ');
			}
			builder.Append('}');
			return builder.ToString();
		}

		private bool PrintMembers(StringBuilder builder)
		{
			// Guards the recursion from appending nested members, which can throw rather than
			// overflow the stack.
			RuntimeHelpers.EnsureSufficientExecutionStack();
			builder.Append(StringTable.P());
			builder.Append(GetLicenseInfo());
			builder.Append(StringTable.p());
			builder.Append(Product);
			return true;
		}

		public static bool operator !=(LicenseResult left, LicenseResult right)
		{
			return !(left == right);
		}

		public static bool operator ==(LicenseResult left, LicenseResult right)
		{
			// The reference check comes first so two nulls compare equal and a null left operand
			// never calls Equals.
			return ((object)left == right) || ((object)left != null && left.Equals(right));
		}

		public override int GetHashCode()
		{
			// Combines the type and both fields with the same multiplier, so two results that are
			// equal under Equals always hash alike.
			return (EqualityComparer<Type>.Default.GetHashCode(EqualityContract) * -1521134295 + EqualityComparer<UpdatePolicy>.Default.GetHashCode(licenseInfo)) * -1521134295 + EqualityComparer<PackageInfo>.Default.GetHashCode(product);
		}

		public override bool Equals(object? obj)
		{
			return Equals(obj as LicenseResult);
		}

		public bool Equals(LicenseResult? other)
		{
			// Equal only when the type matches and both the policy and the package compare equal
			// by their default comparers; reference identity short-circuits.
			return (object)this == other || ((object)other != null && EqualityContract == other.EqualityContract && EqualityComparer<UpdatePolicy>.Default.Equals(licenseInfo, other.licenseInfo) && EqualityComparer<PackageInfo>.Default.Equals(product, other.product));
		}

		public LicenseResult Clone()
		{
			return new LicenseResult(this);
		}

		/// <summary>
		/// Copy constructor behind Clone; the clone shares the same policy and package references.
		/// </summary>
		private LicenseResult(LicenseResult original)
		{
			licenseInfo = original.licenseInfo;
			product = original.product;
		}

		public void Deconstruct(out UpdatePolicy policy, out PackageInfo Tool)
		{
			policy = GetLicenseInfo();
			Tool = Product;
		}
	}
}
