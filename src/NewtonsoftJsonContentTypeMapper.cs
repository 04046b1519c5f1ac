/*
 * Makes WCF treat every incoming content type as raw, so request bodies skip the built-in XML and
 * JSON parsing.
 */
using System.ServiceModel;
using System.ServiceModel.Channels;

namespace Telrevel.AndroidService
{
    public class NewtonsoftJsonContentTypeMapper : WebContentTypeMapper
    {
        public override WebContentFormat GetMessageFormatForContentType(string contentType)
        {
            return WebContentFormat.Raw;
        }
    }
}
