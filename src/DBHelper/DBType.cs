/*
 * Names two database kinds; MsSql is the zero default value.
 */
namespace DBHelper
{
	public enum DBType
	{
		MsSql = 0,
		MsAccess
	}
}
