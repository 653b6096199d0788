using System;

namespace DeadGround.Core;

/// <summary>Marks methods and constructors that run on the per-tick hot path.</summary>
[AttributeUsage(AttributeTargets.Constructor | AttributeTargets.Method)]
public sealed class HotPathAttribute : Attribute
{
}
