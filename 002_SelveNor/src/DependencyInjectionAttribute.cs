using System;

namespace SelveNor
{
	/// <summary>
	/// A property with this attribute will be injected with a dependency instance while object is built by ClassFactory with IClassFactory.BuildPolicy methods
	/// </summary>
	[AttributeUsage(AttributeTargets.Property)]
	public sealed class DependencyInjectionAttribute : Attribute
	{
	}
}
