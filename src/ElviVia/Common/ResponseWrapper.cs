namespace ElviVia.Common
{
    /// <summary>The answer envelope of the site's JSON results.</summary>
    public class ResponseWrapper<T>
    {
        public T Data { get; set; }

        public ResponseWrapper(T Data)
        {
            this.Data = Data;
        }
    }
}
