namespace ValdaTec.Models.E2E
{
    /// <summary>
    /// One request of the E2E automation channel (one JSON line).
    /// </summary>
    public class E2ERequest
    {
        public string Id { get; set; }

        public E2ERequestCommand Command { get; set; }
    }
}
