/*
 * TypeToken reports the runtime class name and ignores assigned values.
 */
namespace ValdaTec.Models.PolicyEnforcement
{
    public class MatchAttributesBase
    {
        public string TypeToken { get => this.GetType().Name; set { } }
    }
}
