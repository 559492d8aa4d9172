/*
 * Direction of replication, pull or push, with the default values 0 and 1.
 */
namespace ValdaTec.Models
{
	public enum ReplicationDirection
	{
		Pull,
		Push
	}
}
