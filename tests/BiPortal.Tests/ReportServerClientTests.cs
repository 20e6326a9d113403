/*
 * The generated ReportingService2010 ListChildren contract is checked in both directions without a
 * server. TypedMessageConverter stands in for the channel: a typed request becomes a SOAP 1.1
 * message whose XML is probed by XPath, and a hand-written SOAP reply is turned back into the
 * typed response.
 */
using System.IO;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using System.Xml;
using BiPortal.ReportingService2010;
using Xunit;

namespace BiPortal.Tests
{
    public class ReportServerClientTests
    {
        private const string Ns = "http://schemas.microsoft.com/sqlserver/reporting/2010/03/01/ReportServer";

        [Fact]
        public void ListChildrenIsSentWithTheTrustedUserHeaderAndItsReplyBecomesCatalogItems()
        {
            // The action is the namespace plus the operation name, and the converter uses the
            // XmlSerializer formatter for both directions of the contract.
            var converter = TypedMessageConverter.Create(typeof(ListChildrenRequest), Ns + "/ListChildren", new XmlSerializerFormatAttribute());
            var sent = converter.ToMessage(new ListChildrenRequest { TrustedUserHeader = new TrustedUserHeader(), ItemPath = "/", Recursive = true }, MessageVersion.Soap11);
            var xml = new XmlDocument();
            xml.LoadXml(sent.ToString());
            var ns = new XmlNamespaceManager(xml.NameTable);
            ns.AddNamespace("rs", Ns);
            ns.AddNamespace("s", "http://schemas.xmlsoap.org/soap/envelope/");
            // An empty TrustedUserHeader must still be written, and it must go in s:Header rather
            // than in the body.
            Assert.NotNull(xml.SelectSingleNode("/s:Envelope/s:Header/rs:TrustedUserHeader", ns));
            Assert.Equal("/", xml.SelectSingleNode("/s:Envelope/s:Body/rs:ListChildren/rs:ItemPath", ns).InnerText);
            // The bool is written in lower case, so "true" and not "True".
            Assert.Equal("true", xml.SelectSingleNode("/s:Envelope/s:Body/rs:ListChildren/rs:Recursive", ns).InnerText);

            // The default namespace on ListChildrenResponse is inherited by every child element;
            // Size is parsed as well but not asserted.
            var reply = "<s:Envelope xmlns:s=\"http://schemas.xmlsoap.org/soap/envelope/\"><s:Body><ListChildrenResponse xmlns=\"" + Ns + "\"><CatalogItems>"
                + "<CatalogItem><ID>9b1c</ID><Name>Sales</Name><Path>/Finance/Sales</Path><TypeName>Report</TypeName><Size>10</Size></CatalogItem>"
                + "</CatalogItems></ListChildrenResponse></s:Body></s:Envelope>";
            var received = Message.CreateMessage(XmlReader.Create(new StringReader(reply)), int.MaxValue, MessageVersion.Soap11);
            // The action "*" lets the converter read the reply whatever its action header holds.
            var response = (ListChildrenResponse)TypedMessageConverter.Create(typeof(ListChildrenResponse), "*", new XmlSerializerFormatAttribute()).FromMessage(received);

            var item = Assert.Single(response.CatalogItems);
            Assert.Equal(("9b1c", "Sales", "/Finance/Sales", "Report"), (item.ID, item.Name, item.Path, item.TypeName));
        }
    }
}
