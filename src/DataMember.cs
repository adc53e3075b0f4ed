using System;


/// <summary>
/// Empty marker attribute allowed on properties and fields. It defines no members.
/// </summary>
[AttributeUsage(AttributeTargets.Property |
            AttributeTargets.Field)]
sealed class DataMember : Attribute
{ // can be used without parameters
}
