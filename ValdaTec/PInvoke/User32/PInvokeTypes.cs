namespace ValdaTec.PInvoke.User32
{
    public static class PInvokeTypes
    {
        /// <summary>
        /// INPUT.type value of a mouse event.
        /// </summary>
        public const uint INPUT_MOUSE = 0;
    }
}
