namespace TransStructures
{
    /// <summary>
    /// An optional out value: the callee fills Result when the caller passed one in.
    /// </summary>
    public class OptionalOut<T>
    {
        public T Result;
        public bool bNewData;
    }
}
