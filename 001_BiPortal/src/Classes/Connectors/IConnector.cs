/*
 * Contracts for source-system connectors and their fluent builder, plus internal protocol and auth
 * enums. Each With call returns the builder so calls can be chained, and then Build yields a
 * disposable connector that can Run or Cleanup.
 */
using BiPortal.Models.Entities;
using BiPortal.Models.Enums;
using System;
using System.Threading.Tasks;

namespace BiPortal.Classes.Connectors
{
    public interface IConnector : IDisposable
    {
        Task Run();
        Task Cleanup(bool removeRecords);
    }

    public interface IConnectorBuilder
    {
        IConnector Build();
        IConnectorBuilder WithConnectionType(ConnectorTypes type);
        IConnectorBuilder WithSourceSystem(SourceSystem sourceSystem);
        IConnectorBuilder WithSourceSystemId(int sourceSystemId);
    }

    internal enum ProtocolType
    {
        Http,
        Https
    }

    internal enum AuthType
    {
        Ntlm, Negotiate, Basic
    }
}
