namespace beltevik.core
{
    /// <summary>
    /// One level of the if/else-if/else chain, so the next sibling can see what came before.
    /// </summary>
    class ConditionalLayer
    {
        /// <summary>
        /// Last Element
        /// </summary>
        public Element LastElement { get; set; }

        //Ultimo resultado
        public bool LastResult { get; set; }
    }
}
