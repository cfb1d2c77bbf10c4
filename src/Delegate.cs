/*
 * Defines the progress callback shape: a maximum and a current value.
 */
namespace Lib.Tasks {
    public static class Delegate {
        public delegate void ProgressCallback(int maximum, int value);
    }
}
