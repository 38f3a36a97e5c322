/*
 * Per-pass loop state: setting Break ends only the enclosing loop.
 */
namespace beltevik.core
{
    class CicleLayer
    {
        //Break Declaración
        public bool Break { get; set; }
    }
}
