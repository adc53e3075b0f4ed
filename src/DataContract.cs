using System;


/// <summary>
/// Empty marker attribute allowed only on classes. It defines no members.
/// </summary>
[AttributeUsage(AttributeTargets.Class)]
sealed class DataContract : Attribute
{ // can be used without parameters
}
