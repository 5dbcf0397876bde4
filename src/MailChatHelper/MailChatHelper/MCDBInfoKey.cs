/// <summary>
/// Defines a one-member enumeration whose sole value, key_Version, is 0.
/// </summary>
public enum MCDBInfoKey
{
	key_Version
}
