using System.Collections.Generic;

namespace CytaTro.Server.DraroTec
{
    /// <summary>
    /// Collects the data that a helper appends to a response, in order.
    /// </summary>
    public class ResponseBuilder
    {
        private readonly List<object> data = new List<object>();

        /// <summary>
        /// What has been appended so far.
        /// </summary>
        public IReadOnlyList<object> Data
        {
            get { return data; }
        }

        public void AppendData(object value)
        {
            data.Add(value);
        }
    }
}
