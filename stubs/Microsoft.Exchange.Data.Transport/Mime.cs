// Stand-in for the Exchange MIME model (Microsoft.Exchange.Data.Mime): only the members that the mail
// monitor agent calls, shaped as the real ones, over MimeKit's parsed headers.
using System.Linq;

namespace Microsoft.Exchange.Data.Mime
{
    public class MimeDocument
    {
        internal MimeDocument(MimePart rootPart)
        {
            RootPart = rootPart;
        }

        public MimePart RootPart { get; private set; }
    }

    public class MimePart
    {
        internal MimePart(MimeKit.HeaderList headers, string contentType)
        {
            Headers = new HeaderList(headers);
            ContentType = contentType;
        }

        public HeaderList Headers { get; private set; }

        /// <summary>
        /// The media type alone, such as "multipart/mixed".
        /// </summary>
        public string ContentType { get; private set; }
    }

    public class HeaderList
    {
        private readonly MimeKit.HeaderList headers;

        internal HeaderList(MimeKit.HeaderList headers)
        {
            this.headers = headers;
        }

        /// <summary>
        /// The first header of that name, or null.
        /// </summary>
        public Header FindFirst(string name)
        {
            return FindAll(name).FirstOrDefault();
        }

        public Header[] FindAll(string name)
        {
            return headers.Where(header => string.Equals(header.Field, name, System.StringComparison.OrdinalIgnoreCase))
                .Select(header => new Header(header.Field, header.Value)).ToArray();
        }
    }

    public class Header
    {
        internal Header(string name, string value)
        {
            Name = name;
            Value = value;
        }

        public string Name { get; private set; }

        public string Value { get; private set; }
    }
}
