/*
 * Has no members, so an instance of it carries no data.
 */
namespace ValdaTec.Models
{
    public class DaemonExecuteImmediateArgs
    {
    }
}
