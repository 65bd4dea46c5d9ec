/*
 * Declares an internal marker attribute, without members, that can be placed only on classes.
 */
#pragma warning disable IDE0130 // Namespace does not match folder structure
namespace Microsoft.Extensions.Validation.Embedded;

[AttributeUsage(AttributeTargets.Class)]
internal sealed class ValidatableTypeAttribute : Attribute;
#pragma warning restore IDE0130
