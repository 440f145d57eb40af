/*
 * Declares the option callback delegate and the value levels an option may accept.
 */
using System.Security.Permissions;


namespace Mono.Options
{
	public delegate void OptionAction<TKey, TValue>(TKey key, TValue value);

	public enum OptionValueType {
		None,
		Optional,
		Required,
	}
}
