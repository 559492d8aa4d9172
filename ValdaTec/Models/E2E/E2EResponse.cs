namespace ValdaTec.Models.E2E
{
    /// <summary>
    /// Answer to an <see cref="E2ERequest"/> (one JSON line).
    /// </summary>
    public class E2EResponse
    {
        public string RequestId { get; set; }

        public string Data { get; set; }

        public string Error { get; set; }
    }
}
