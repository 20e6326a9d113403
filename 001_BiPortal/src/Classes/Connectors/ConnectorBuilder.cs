/*
 * Picks and creates the connector for a source system from a connector type and a source system
 * id. The builder is immutable: each With method returns a new builder carrying the changed value
 * and the other one unchanged. Calls can therefore be chained, and an earlier builder stays
 * reusable without side effects. Build switches on the stored type and passes the id to the chosen
 * connector's constructor. A type with no case yields null after logging an error, so callers must
 * check the result.
 */
namespace BiPortal.Classes.Connectors
{
    #region Using Directives

    using BiPortal.Models.Entities;
    using BiPortal.Models.Enums;

    using Serilog;

    using System;

    #endregion

    public class ConnectorBuilder : IConnectorBuilder
    {
        /// <summary>
        /// Starts as Internal in the public constructor. Internal has no case in Build, so a
        /// builder never given a type produces null.
        /// </summary>
        private readonly ConnectorTypes connectorType;

        private readonly int sourceSystemId;

        private ConnectorBuilder(ConnectorTypes type, int sourceSystemId)
        {
            this.connectorType = type;
            this.sourceSystemId = sourceSystemId;
        }

        public ConnectorBuilder()
        {
            this.connectorType = ConnectorTypes.Internal;
            this.sourceSystemId = 0;
        }

        public IConnectorBuilder WithSourceSystemId(int sourceSystemId) => new ConnectorBuilder(this.connectorType, sourceSystemId);

        public IConnectorBuilder WithConnectionType(ConnectorTypes type) => new ConnectorBuilder(type, this.sourceSystemId);

        /// <summary>
        /// Copies both values from the entity in one step, overriding anything set earlier in the
        /// chain.
        /// </summary>
        public IConnectorBuilder WithSourceSystem(SourceSystem sourceSystem) => new ConnectorBuilder(sourceSystem.ConType, sourceSystem.Id);
       
        public IConnector Build()
        {   
            IConnector connector;
            switch (this.connectorType)
            {
                case ConnectorTypes.SSRS:
                    connector = new Ssrs.SsrsConnector(this.sourceSystemId);
                    break;
                case ConnectorTypes.PBIS:
                    connector = new PbiServer.PbisConnector(this.sourceSystemId);
                    break;
                case ConnectorTypes.TabServ:
                    connector = new TableauServer.TabServConnector(this.sourceSystemId);
                    break;
                case ConnectorTypes.ADC:
                    throw new NotImplementedException("ADC connection type is not yet supported");
                case ConnectorTypes.PBI:
                    connector = new Pbi.PbiConnector(this.sourceSystemId);
                    break;
                case ConnectorTypes.BIPortal:
                    connector = new Ebip.BiPortalConnector(this.sourceSystemId);
                    break;
                case ConnectorTypes.SapBi:
                    connector = new SapBI.SapBIConnector(this.sourceSystemId);
                    break;
                case ConnectorTypes.ThoughtSpot:
                    connector = new ThoughtSpot.TsConnector(this.sourceSystemId);
                    break;
                case ConnectorTypes.CustomAssets:
                    connector = new CustomAssets.CustomAssetsConnector(this.sourceSystemId);
                    break;
                // Covers Internal and any other value not listed above. It logs the value and
                // returns null instead of throwing.
                default:
                    connector = null;
                    Log.Logger.Error($"Invalid Source System Type '{this.connectorType}'");
                    break;
            }
            return connector;
        }
    }
}
