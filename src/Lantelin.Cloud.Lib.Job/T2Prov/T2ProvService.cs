/*
 * Turns one subscriber, identified by the MSISDN, IMSI and ICCID given to the constructor, into
 * provisioning orders sent through SoapTools. Each public method maps a ServiceTypes value to a
 * BaseService.OrderTypes value and builds the matching service object with the three identifiers.
 * It then passes that object's GetRequest through SoapTools.Serialize and SoapTools.Invoke and
 * returns Body.ServiceOrderStatus from the response. Most methods send Cancel for both Cancel and
 * Modify, while LTE, DCFNumbers and the two barring methods send Modify orders. MEX and LTE wrap
 * their services in a JoinService, so one request carries them. Only IMSILink can return a status
 * without calling SoapTools.Invoke.
 */
using System.ComponentModel;
using Lantelin.Cloud.Lib.Job.T2Prov.Services;
using Lantelin.Cloud.Lib.Job.T2Prov.Types;

namespace Lantelin.Cloud.Lib.Job.T2Prov
{
    /// <summary>
    /// Holds no state besides the three identifiers, so every method call builds and sends a new
    /// request. Nothing here reads the result of one call before making another.
    /// </summary>
    public class T2ProvService
    {
        /// <summary>
        /// The constructor stores the identifiers as given, with no null or format check. Every
        /// service object built in this class receives all three.
        /// </summary>
        private string _MSISDN { get; set; }
        private string _IMSI { get; set; }
        private string _ICCID { get; set; }
        public T2ProvService(string MSISDN, string IMSI, string ICCID)
        {
            this._MSISDN = MSISDN;
            this._IMSI = IMSI;
            this._ICCID = ICCID;
        }
        /// <summary>
        /// The caller-facing order kind. Each method translates it to BaseService.OrderTypes
        /// itself, and not one to one: DCFNumbers turns Activate into a Modify order, and most
        /// methods turn Modify into Cancel.
        /// </summary>
        public enum ServiceTypes
        {
            Activate = 0,
            Modify = 1,
            Cancel = 2
        }

        /// <summary>
        /// Template only reaches the request on Activate. The Cancel branch leaves HLRTemplate
        /// unset, so a Template passed with Cancel or Modify has no effect.
        /// </summary>
        [Description("MobileService, This is primary basic service")]
        public ServiceOrderStatus MobileService(ServiceTypes type, Services.MobileService.TemplateType Template = Services.MobileService.TemplateType.Mobile)
        {
            
            switch (type)
            {
                case ServiceTypes.Activate:
                    // The object initializer sets the identifiers before GetRequest is read. No
                    // exception from Serialize or Invoke is caught in this class; any such
                    // exception reaches the caller.
                    return SoapTools.Invoke(SoapTools.Serialize(new MobileService(BaseService.OrderTypes.Activate)
                    {
                        MSISDN = this._MSISDN,
                        IMSI = this._IMSI,
                        ICCID = this._ICCID,
                        HLRTemplate = Template
                    }.GetRequest)).Body.ServiceOrderStatus;
                // Cancel, Modify and any value outside the enum, such as (ServiceTypes)5, all fall
                // through to default and send a Cancel order.
                case ServiceTypes.Cancel:
                case ServiceTypes.Modify:
                default:
                    return SoapTools.Invoke(SoapTools.Serialize(new MobileService(BaseService.OrderTypes.Cancel)
                    {
                        MSISDN = this._MSISDN,
                        IMSI = this._IMSI,
                        ICCID = this._ICCID
                    }.GetRequest)).Body.ServiceOrderStatus;
            }
        }
        /// <summary>
        /// Activate sends one request that activates INServicesService and modifies
        /// NP_RoutingService to the RoutingNumberType set below; CloseService is ignored there.
        /// Every other type cancels INServicesService. Unless CloseService is true, it also
        /// modifies routing to a different RoutingNumberType value in the same request.
        /// </summary>
        [Description("MEX, This controlls routing if MEX is active or not")]
        public ServiceOrderStatus MEX(ServiceTypes type, bool CloseService = false)
        {
            switch (type)
            {
                case ServiceTypes.Activate:
                    // Both services are added to one JoinService, and only the JoinService's
                    // GetRequest is serialized, so the two orders go out in a single Invoke call.
                    JoinService list = new JoinService();
                    list.Add(new INServicesService(BaseService.OrderTypes.Activate)
                    {
                        MSISDN = this._MSISDN,
                        IMSI = this._IMSI,
                        ICCID = this._ICCID
                    });
                    // Routing is changed with a Modify order, not Activate, even though the MEX
                    // call as a whole is an activation.
                    list.Add(new NP_RoutingService(BaseService.OrderTypes.Modify)
                    {
                        MSISDN = this._MSISDN,
                        IMSI = this._IMSI,
                        ICCID = this._ICCID,
                        RoutingNumber = NP_RoutingService.RoutingNumberType.Lantelin
                    });
                    return SoapTools.Invoke(SoapTools.Serialize(list.GetRequest)).Body.ServiceOrderStatus;
                default:
                    // With CloseService true, only the INServices part is cancelled and routing is
                    // left as it is. The method returns here and skips the two-service request
                    // below.
                    if (CloseService)
                    {
                        JoinService close = new JoinService();
                        close.Add(new INServicesService(BaseService.OrderTypes.Cancel)
                        {
                            MSISDN = this._MSISDN,
                            IMSI = this._IMSI,
                            ICCID = this._ICCID
                        });
                        return SoapTools.Invoke(SoapTools.Serialize(close.GetRequest)).Body.ServiceOrderStatus;

                    }
                    // Default path without CloseService: the cancellation and the routing change
                    // are joined, so they are sent in the same request.
                    JoinService cancel = new JoinService();
                    cancel.Add(new INServicesService(BaseService.OrderTypes.Cancel)
                    {
                        MSISDN = this._MSISDN,
                        IMSI = this._IMSI,
                        ICCID = this._ICCID
                    });
                    // Routing goes back through a Modify order, the same order type the Activate
                    // branch uses for routing; only RoutingNumber differs between the two.
                    cancel.Add(new NP_RoutingService(BaseService.OrderTypes.Modify)
                    {
                        MSISDN = this._MSISDN,
                        IMSI = this._IMSI,
                        ICCID = this._ICCID,
                        RoutingNumber = NP_RoutingService.RoutingNumberType.Tele2
                    });
                    return SoapTools.Invoke(SoapTools.Serialize(cancel.GetRequest)).Body.ServiceOrderStatus;
            }
        }
        /// <summary>
        /// Activate sends an Activate order. Cancel, Modify and out-of-range values all send a
        /// Cancel order, with the same three identifiers in both.
        /// </summary>
        [Description("Content is used for sending MMS and buy stuff")]
        public ServiceOrderStatus Content(ServiceTypes type)
        {
            switch (type)
            {
                case ServiceTypes.Activate:
                    return SoapTools.Invoke(SoapTools.Serialize(new ContentService(BaseService.OrderTypes.Activate)
                    {
                        MSISDN = this._MSISDN,
                        IMSI = this._IMSI,
                        ICCID = this._ICCID
                    }.GetRequest)).Body.ServiceOrderStatus;
                case ServiceTypes.Cancel:
                case ServiceTypes.Modify:
                default:
                    return SoapTools.Invoke(SoapTools.Serialize(new ContentService(BaseService.OrderTypes.Cancel)
                    {
                        MSISDN = this._MSISDN,
                        IMSI = this._IMSI,
                        ICCID = this._ICCID
                    }.GetRequest)).Body.ServiceOrderStatus;
            }
        }
        
        /// <summary>
        /// Same two-way mapping as Content, using IAReplicaService: only Activate activates, and
        /// every other value cancels.
        /// </summary>
        [Description("IAReplica. This service provisions subscribers in RPS Extension.")]
        public ServiceOrderStatus IAReplica(ServiceTypes type)
        {
            switch (type)
            {
                case ServiceTypes.Activate:
                    return SoapTools.Invoke(SoapTools.Serialize(new IAReplicaService(BaseService.OrderTypes.Activate)
                    {
                        MSISDN = this._MSISDN,
                        IMSI = this._IMSI,
                        ICCID = this._ICCID
                    }.GetRequest)).Body.ServiceOrderStatus;
                case ServiceTypes.Cancel:
                case ServiceTypes.Modify:
                default:
                    return SoapTools.Invoke(SoapTools.Serialize(new IAReplicaService(BaseService.OrderTypes.Cancel)
                    {
                        MSISDN = this._MSISDN,
                        IMSI = this._IMSI,
                        ICCID = this._ICCID
                    }.GetRequest)).Body.ServiceOrderStatus;
            }
        }
        
        /// <summary>
        /// Takes no ServiceTypes argument and always sends a Cancel order for LocationService.
        /// Calling it twice sends two identical requests.
        /// </summary>
        [Description("This service triggers cancel location method in HLR, which results in cleaning customer from SGSN and VLR")]
        public ServiceOrderStatus LocationCancel()
        {
            return SoapTools.Invoke(SoapTools.Serialize(new LocationService(BaseService.OrderTypes.Cancel)
            {
                MSISDN = this._MSISDN,
                IMSI = this._IMSI,
                ICCID = this._ICCID
            }.GetRequest)).Body.ServiceOrderStatus;
        }

        /// <summary>
        /// Like LocationCancel but with MMEService: one fixed Cancel order, with no branch on order
        /// type.
        /// </summary>
        [Description("This service triggers MME cancellation method in HLR, which results in cleaning customer from MME.")]
        public ServiceOrderStatus MMECancel()
        {
            return SoapTools.Invoke(SoapTools.Serialize(new MMEService(BaseService.OrderTypes.Cancel)
            {
                MSISDN = this._MSISDN,
                IMSI = this._IMSI,
                ICCID = this._ICCID
            }.GetRequest)).Body.ServiceOrderStatus;
        }

        /// <summary>
        /// Activate activates VoLTEService; any other value, Modify included, cancels it.
        /// </summary>
        [Description("VoLTE, This service enables or disables Voice over LTE service on HSS")]
        public ServiceOrderStatus VoLTE(ServiceTypes type)
        {
            switch (type)
            {
                case ServiceTypes.Activate:
                    return SoapTools.Invoke(SoapTools.Serialize(new VoLTEService(BaseService.OrderTypes.Activate)
                    {
                        MSISDN = this._MSISDN,
                        IMSI = this._IMSI,
                        ICCID = this._ICCID
                    }.GetRequest)).Body.ServiceOrderStatus;
                case ServiceTypes.Cancel:
                case ServiceTypes.Modify:
                default:
                    return SoapTools.Invoke(SoapTools.Serialize(new VoLTEService(BaseService.OrderTypes.Cancel)
                    {
                        MSISDN = this._MSISDN,
                        IMSI = this._IMSI,
                        ICCID = this._ICCID
                    }.GetRequest)).Body.ServiceOrderStatus;
            }
        }

        /// <summary>
        /// Modify is sent as a Cancel order here, so the exception Data5GService throws for Modify
        /// is never raised through this method. The Activate and Cancel requests carry the same
        /// characteristics and differ only in order type.
        /// </summary>
        [Description("Data5G, This service enables or disables secondary RAT (Radio Access Technology) to enable 5G for the subscriber")]
        public ServiceOrderStatus Data5G(ServiceTypes type)
        {
            switch (type)
            {
                case ServiceTypes.Activate:
                    return SoapTools.Invoke(SoapTools.Serialize(new Data5GService(BaseService.OrderTypes.Activate)
                    {
                        MSISDN = this._MSISDN,
                        IMSI = this._IMSI,
                        ICCID = this._ICCID
                    }.GetRequest)).Body.ServiceOrderStatus;
                case ServiceTypes.Cancel:
                case ServiceTypes.Modify:
                default:
                    return SoapTools.Invoke(SoapTools.Serialize(new Data5GService(BaseService.OrderTypes.Cancel)
                    {
                        MSISDN = this._MSISDN,
                        IMSI = this._IMSI,
                        ICCID = this._ICCID
                    }.GetRequest)).Body.ServiceOrderStatus;
            }
        }
        
        /// <summary>
        /// Same pattern as VoLTE with VMSService: Activate activates and anything else cancels.
        /// </summary>
        [Description("VMS, This service enables or disables Voice mail service")]
        public ServiceOrderStatus VMS(ServiceTypes type)
        {
            switch (type)
            {
                case ServiceTypes.Activate:
                    return SoapTools.Invoke(SoapTools.Serialize(new VMSService(BaseService.OrderTypes.Activate)
                    {
                        MSISDN = this._MSISDN,
                        IMSI = this._IMSI,
                        ICCID = this._ICCID
                    }.GetRequest)).Body.ServiceOrderStatus;
                case ServiceTypes.Cancel:
                case ServiceTypes.Modify:
                default:
                    return SoapTools.Invoke(SoapTools.Serialize(new VMSService(BaseService.OrderTypes.Cancel)
                    {
                        MSISDN = this._MSISDN,
                        IMSI = this._IMSI,
                        ICCID = this._ICCID
                    }.GetRequest)).Body.ServiceOrderStatus;
            }
        }

        /// <summary>
        /// BlockingType defaults to BlockOutsideEU and only reaches the request on Activate. The
        /// Cancel branch does not set Blocking, so a BlockingType passed with Cancel or Modify is
        /// ignored.
        /// </summary>
        [Description("RoamingAreaLTE, This service enables or disables roaming area for LTE. This effects HSS network element.")]
        public ServiceOrderStatus RoamingAreaLTE(ServiceTypes type, BlockingType BlockingType = BlockingType.BlockOutsideEU)
        {
            switch (type)
            {
                case ServiceTypes.Activate:
                    return SoapTools.Invoke(SoapTools.Serialize(new RoamingAreaLTEService(BaseService.OrderTypes.Activate)
                    {
                        MSISDN = this._MSISDN,
                        IMSI = this._IMSI,
                        ICCID = this._ICCID,
                        Blocking = BlockingType
                    }.GetRequest)).Body.ServiceOrderStatus;
                case ServiceTypes.Cancel:
                case ServiceTypes.Modify:
                default:
                    return SoapTools.Invoke(SoapTools.Serialize(new RoamingAreaLTEService(BaseService.OrderTypes.Cancel)
                    {
                        MSISDN = this._MSISDN,
                        IMSI = this._IMSI,
                        ICCID = this._ICCID
                    }.GetRequest)).Body.ServiceOrderStatus;
            }
        }
        
        /// <summary>
        /// Mirrors RoamingAreaLTE with RoamingResService. The same BlockingType default applies,
        /// and Blocking is used only when activating.
        /// </summary>
        [Description("RoamingRes, This service enables or disables roaming restriction. This effects HLR network element.")]
        public ServiceOrderStatus RoamingRes(ServiceTypes type, BlockingType BlockingType = BlockingType.BlockOutsideEU)
        {
            switch (type)
            {
                case ServiceTypes.Activate:
                    return SoapTools.Invoke(SoapTools.Serialize(new RoamingResService(BaseService.OrderTypes.Activate)
                    {
                        MSISDN = this._MSISDN,
                        IMSI = this._IMSI,
                        ICCID = this._ICCID,
                        Blocking = BlockingType
                    }.GetRequest)).Body.ServiceOrderStatus;
                case ServiceTypes.Cancel:
                case ServiceTypes.Modify:
                default:
                    return SoapTools.Invoke(SoapTools.Serialize(new RoamingResService(BaseService.OrderTypes.Cancel)
                    {
                        MSISDN = this._MSISDN,
                        IMSI = this._IMSI,
                        ICCID = this._ICCID
                    }.GetRequest)).Body.ServiceOrderStatus;
            }
        }
        
        /// <summary>
        /// Same as RoamingRes but builds RoamingResPSService; Blocking is set on Activate only.
        /// </summary>
        [Description("RoamingResPS, This service enables or disables roaming restriction. This effects HLR network element.")]
        public ServiceOrderStatus RoamingResPS(ServiceTypes type, BlockingType BlockingType = BlockingType.BlockOutsideEU)
        {
            switch (type)
            {
                case ServiceTypes.Activate:
                    return SoapTools.Invoke(SoapTools.Serialize(new RoamingResPSService(BaseService.OrderTypes.Activate)
                    {
                        MSISDN = this._MSISDN,
                        IMSI = this._IMSI,
                        ICCID = this._ICCID,
                        Blocking = BlockingType
                    }.GetRequest)).Body.ServiceOrderStatus;
                case ServiceTypes.Cancel:
                case ServiceTypes.Modify:
                default:
                    return SoapTools.Invoke(SoapTools.Serialize(new RoamingResPSService(BaseService.OrderTypes.Cancel)
                    {
                        MSISDN = this._MSISDN,
                        IMSI = this._IMSI,
                        ICCID = this._ICCID
                    }.GetRequest)).Body.ServiceOrderStatus;
            }
        }

        /// <summary>
        /// Activate sends an Activate order for SMSService. Cancel, Modify and unknown values send
        /// Cancel.
        /// </summary>
        [Description("SMS, This service enables or disables SMS outgoing or incoming service on HLR")]
        public ServiceOrderStatus SMS(ServiceTypes type)
        {
            switch (type)
            {
                case ServiceTypes.Activate:
                    return SoapTools.Invoke(SoapTools.Serialize(new SMSService(BaseService.OrderTypes.Activate)
                    {
                        MSISDN = this._MSISDN,
                        IMSI = this._IMSI,
                        ICCID = this._ICCID
                    }.GetRequest)).Body.ServiceOrderStatus;
                case ServiceTypes.Cancel:
                case ServiceTypes.Modify:
                default:
                    return SoapTools.Invoke(SoapTools.Serialize(new SMSService(BaseService.OrderTypes.Cancel)
                    {
                        MSISDN = this._MSISDN,
                        IMSI = this._IMSI,
                        ICCID = this._ICCID
                    }.GetRequest)).Body.ServiceOrderStatus;
            }
        }

        /// <summary>
        /// Both branches send a Modify order, never Activate or Cancel. Activate leaves CFBNUMBER,
        /// CFNRCNUMBER and CFNRYNUMBER unset, while every other value assigns all three to empty
        /// strings. That assignment is the only difference between the two requests.
        /// </summary>
        [Description("DCFNumbers, This service enables or disables SMS outgoing or incoming service on HLR")]
        public ServiceOrderStatus DCFNumbers(ServiceTypes type)
        {
            switch (type)
            {
                case ServiceTypes.Activate:
                    // Activate in ServiceTypes becomes a Modify order in OrderTypes here.
                    return SoapTools.Invoke(SoapTools.Serialize(new DCFNumbersService(BaseService.OrderTypes.Modify)
                    {
                        MSISDN = this._MSISDN,
                        IMSI = this._IMSI,
                        ICCID = this._ICCID
                    }.GetRequest)).Body.ServiceOrderStatus;
                case ServiceTypes.Cancel:
                case ServiceTypes.Modify:
                default:
                    return SoapTools.Invoke(SoapTools.Serialize(new DCFNumbersService(BaseService.OrderTypes.Modify)
                    {
                        MSISDN = this._MSISDN,
                        IMSI = this._IMSI,
                        ICCID = this._ICCID,
                        CFBNUMBER = "",
                        CFNRCNUMBER = "",
                        CFNRYNUMBER = ""
                    }.GetRequest)).Body.ServiceOrderStatus;
            }
        }
        
        /// <summary>
        /// Activate activates CFNRYService and every other value cancels it, with only the three
        /// identifiers set.
        /// </summary>
        [Description("CFNRY, This service enables or disables SMS outgoing or incoming service on HLR")]
        public ServiceOrderStatus CFNRY(ServiceTypes type)
        {
            switch (type)
            {
                case ServiceTypes.Activate:
                    return SoapTools.Invoke(SoapTools.Serialize(new CFNRYService(BaseService.OrderTypes.Activate)
                    {
                        MSISDN = this._MSISDN,
                        IMSI = this._IMSI,
                        ICCID = this._ICCID
                    }.GetRequest)).Body.ServiceOrderStatus;
                case ServiceTypes.Cancel:
                case ServiceTypes.Modify:
                default:
                    return SoapTools.Invoke(SoapTools.Serialize(new CFNRYService(BaseService.OrderTypes.Cancel)
                    {
                        MSISDN = this._MSISDN,
                        IMSI = this._IMSI,
                        ICCID = this._ICCID
                    }.GetRequest)).Body.ServiceOrderStatus;
            }
        }

        /// <summary>
        /// Same shape as CFNRY, building CFNRCService.
        /// </summary>
        [Description("CFNRC, This service enables or disables SMS outgoing or incoming service on HLR")]
        public ServiceOrderStatus CFNRC(ServiceTypes type)
        {
            switch (type)
            {
                case ServiceTypes.Activate:
                    return SoapTools.Invoke(SoapTools.Serialize(new CFNRCService(BaseService.OrderTypes.Activate)
                    {
                        MSISDN = this._MSISDN,
                        IMSI = this._IMSI,
                        ICCID = this._ICCID
                    }.GetRequest)).Body.ServiceOrderStatus;
                case ServiceTypes.Cancel:
                case ServiceTypes.Modify:
                default:
                    return SoapTools.Invoke(SoapTools.Serialize(new CFNRCService(BaseService.OrderTypes.Cancel)
                    {
                        MSISDN = this._MSISDN,
                        IMSI = this._IMSI,
                        ICCID = this._ICCID
                    }.GetRequest)).Body.ServiceOrderStatus;
            }
        }
        
        /// <summary>
        /// Same shape as CFNRY, building CFBService; Modify is treated as Cancel.
        /// </summary>
        [Description("CFB, This service enables or disables SMS outgoing or incoming service on HLR")]
        public ServiceOrderStatus CFB(ServiceTypes type)
        {
            switch (type)
            {
                case ServiceTypes.Activate:
                    return SoapTools.Invoke(SoapTools.Serialize(new CFBService(BaseService.OrderTypes.Activate)
                    {
                        MSISDN = this._MSISDN,
                        IMSI = this._IMSI,
                        ICCID = this._ICCID
                    }.GetRequest)).Body.ServiceOrderStatus;
                case ServiceTypes.Cancel:
                case ServiceTypes.Modify:
                default:
                    return SoapTools.Invoke(SoapTools.Serialize(new CFBService(BaseService.OrderTypes.Cancel)
                    {
                        MSISDN = this._MSISDN,
                        IMSI = this._IMSI,
                        ICCID = this._ICCID
                    }.GetRequest)).Body.ServiceOrderStatus;
            }
        }

        /// <summary>
        /// Activate activates CLIRService; any other value cancels it.
        /// </summary>
        [Description("CLIR, This service enables or disables Calling Line ID Restriction service on HLR.")]
        public ServiceOrderStatus CLIR(ServiceTypes type)
        {
            switch (type)
            {
                case ServiceTypes.Activate:
                    return SoapTools.Invoke(SoapTools.Serialize(new CLIRService(BaseService.OrderTypes.Activate)
                    {
                        MSISDN = this._MSISDN,
                        IMSI = this._IMSI,
                        ICCID = this._ICCID
                    }.GetRequest)).Body.ServiceOrderStatus;
                case ServiceTypes.Cancel:
                case ServiceTypes.Modify:
                default:
                    return SoapTools.Invoke(SoapTools.Serialize(new CLIRService(BaseService.OrderTypes.Cancel)
                    {
                        MSISDN = this._MSISDN,
                        IMSI = this._IMSI,
                        ICCID = this._ICCID
                    }.GetRequest)).Body.ServiceOrderStatus;
            }
        }
        
        /// <summary>
        /// Unlike most methods here, Modify has its own branch and sends a Modify order. Activate
        /// and Modify both pass LTESpeed, which is FullSpeed unless given. Every other value
        /// cancels without setting LTESpeed.
        /// </summary>
        [Description("LTE, This service enables or disables 4G data transfer for customer in HSS")]
        public ServiceOrderStatus LTE(ServiceTypes type, LTEService.TemplateType LTESpeed = LTEService.TemplateType.FullSpeed)
        {
            switch (type)
            {
                case ServiceTypes.Activate:
                {
                    // The braces give each case its own scope, so the Activate and Modify branches
                    // can both declare a local named list.
                    JoinService list = new JoinService();
                    list.Add(new LTEService(BaseService.OrderTypes.Activate)
                    {
                        MSISDN = this._MSISDN,
                        IMSI = this._IMSI,
                        ICCID = this._ICCID,
                        LTESpeed = LTESpeed
                    });
                    // Each branch wraps a single LTEService in a JoinService, and the request sent
                    // is the JoinService's.
                    return SoapTools.Invoke(SoapTools.Serialize(list.GetRequest)).Body.ServiceOrderStatus;
                }
                case ServiceTypes.Modify:
                {
                    JoinService list = new JoinService();
                    list.Add(new LTEService(BaseService.OrderTypes.Modify)
                    {
                        MSISDN = this._MSISDN,
                        IMSI = this._IMSI, 
                        ICCID = this._ICCID,
                        LTESpeed = LTESpeed
                    });
                    return SoapTools.Invoke(SoapTools.Serialize(list.GetRequest)).Body.ServiceOrderStatus;
                }
                default:
                    JoinService close = new JoinService();
                    close.Add(new LTEService(BaseService.OrderTypes.Cancel)
                    {
                        MSISDN = this._MSISDN,
                        IMSI = this._IMSI,
                        ICCID = this._ICCID
                    });
                    return SoapTools.Invoke(SoapTools.Serialize(close.GetRequest)).Body.ServiceOrderStatus;
            }
        }
        /// <summary>
        /// Activate links SlaveIMSI and SlaveICCID to the subscriber. Other values cancel the link
        /// and ignore both slave arguments.
        /// </summary>
        [Description("IMSILink, This service enables or disables Twin data card")]
        public ServiceOrderStatus IMSILink(ServiceTypes type, string SlaveIMSI = null, string SlaveICCID = null)
        {
            // An Activate with neither slave value returns a locally built FAILED status, with one
            // entry of StatusCode "2", and sends nothing. One non-null value is enough: SlaveIMSI
            // set and SlaveICCID null passes the check and is sent with SLAVEICCID null. Other
            // order types skip this check.
            if (type == ServiceTypes.Activate && SlaveIMSI == null && SlaveICCID == null)
            {
                // The outer FAILED code and the inner code and reason are built here, not by the
                // remote side, so callers see the same ServiceOrderStatus shape as a response.
                return new ServiceOrderStatus()
                {
                    StatusCode = "FAILED",
                    ServiceInstanceOrderStatus = new List<ServiceInstanceOrderStatus>()
                    {
                        new ServiceInstanceOrderStatus()
                        {
                            StatusCode = "2",
                            StatusReason = "Missing IMSI or SLAVEIMSI"
                        }
                    }
                };
            }

            switch (type)
            {
                case ServiceTypes.Activate:
                    // SLAVEIMSI and SLAVEICCID are passed as given, so one of them may still be
                    // null after the check above.
                    return SoapTools.Invoke(SoapTools.Serialize(new IMSILinkService(BaseService.OrderTypes.Activate)
                    {
                        MSISDN = this._MSISDN,
                        IMSI = this._IMSI,
                        ICCID = this._ICCID,
                        SLAVEIMSI = SlaveIMSI,
                        SLAVEICCID = SlaveICCID
                    }.GetRequest)).Body.ServiceOrderStatus;
                // Cancel, Modify and unknown values send Cancel without SLAVEIMSI or SLAVEICCID,
                // whatever the caller passed.
                default:
                    return SoapTools.Invoke(SoapTools.Serialize(new IMSILinkService(BaseService.OrderTypes.Cancel)
                    {
                        MSISDN = this._MSISDN,
                        IMSI = this._IMSI,
                        ICCID = this._ICCID
                    }.GetRequest)).Body.ServiceOrderStatus;
            }
        }
        
        /// <summary>
        /// Activate sends an Activate order with ODBPACKET all and ODBPACKET4G ALLPOS. Modify and
        /// every other value send a Modify order that sets both to none.
        /// </summary>
        [Description("BarringODB, This blocks or unblockes ODBPACKET (data)")]
        public ServiceOrderStatus BarringODB(ServiceTypes type)
        {
            switch (type)
            {
                case ServiceTypes.Activate:
                {
                    return SoapTools.Invoke(SoapTools.Serialize(new BarringODBService(BaseService.OrderTypes.Activate)
                    {
                        MSISDN = this._MSISDN,
                        IMSI = this._IMSI,
                        ICCID = this._ICCID,
                        ODBPACKET = BarringODBService.ODBPACKETVALUES.all,
                        ODBPACKET4G = BarringODBService.ODBPACKET4GVALUES.ALLPOS
                    }.GetRequest)).Body.ServiceOrderStatus;
                }
                case ServiceTypes.Modify:
                {
                    return SoapTools.Invoke(SoapTools.Serialize(new BarringODBService(BaseService.OrderTypes.Modify)
                    {
                        MSISDN = this._MSISDN,
                        IMSI = this._IMSI,
                        ICCID = this._ICCID,
                        ODBPACKET = BarringODBService.ODBPACKETVALUES.none,
                        ODBPACKET4G = BarringODBService.ODBPACKET4GVALUES.NONE
                    }.GetRequest)).Body.ServiceOrderStatus;
                }
                // The default branch repeats the Modify branch exactly, so Cancel sets both values
                // to none rather than sending a Cancel order.
                default:
                    return SoapTools.Invoke(SoapTools.Serialize(new BarringODBService(BaseService.OrderTypes.Modify)
                    {
                        MSISDN = this._MSISDN,
                        IMSI = this._IMSI,
                        ICCID = this._ICCID,
                        ODBPACKET = BarringODBService.ODBPACKETVALUES.none,
                        ODBPACKET4G = BarringODBService.ODBPACKET4GVALUES.NONE
                    }.GetRequest)).Body.ServiceOrderStatus;
            }
        }
        
        /// <summary>
        /// Uses BarringODBService like BarringODB but sets only ODBPREMIUM, leaving ODBPACKET and
        /// ODBPACKET4G unset. Activate sends premInfoAndEnt in an Activate order. Modify and all
        /// other values send none in a Modify order.
        /// </summary>
        [Description("BarringODB, This blocks or unblockes PREMIUM (premInfoAndEnt)")]
        public ServiceOrderStatus BarringPREMIUM(ServiceTypes type)
        {
            switch (type)
            {
                case ServiceTypes.Activate:
                {
                    return SoapTools.Invoke(SoapTools.Serialize(new BarringODBService(BaseService.OrderTypes.Activate)
                    {
                        MSISDN = this._MSISDN,
                        IMSI = this._IMSI,
                        ICCID = this._ICCID,
                        ODBPREMIUM = BarringODBService.ODBPREMIUMVALUES.premInfoAndEnt
                    }.GetRequest)).Body.ServiceOrderStatus;
                }
                case ServiceTypes.Modify:
                {
                    return SoapTools.Invoke(SoapTools.Serialize(new BarringODBService(BaseService.OrderTypes.Modify)
                    {
                        MSISDN = this._MSISDN,
                        IMSI = this._IMSI,
                        ICCID = this._ICCID,
                        ODBPREMIUM = BarringODBService.ODBPREMIUMVALUES.none
                    }.GetRequest)).Body.ServiceOrderStatus;
                }
                // As in BarringODB, this default is identical to the Modify branch, so Cancel and
                // Modify produce the same request.
                default:
                    return SoapTools.Invoke(SoapTools.Serialize(new BarringODBService(BaseService.OrderTypes.Modify)
                    {
                        MSISDN = this._MSISDN,
                        IMSI = this._IMSI,
                        ICCID = this._ICCID,
                        ODBPREMIUM = BarringODBService.ODBPREMIUMVALUES.none
                    }.GetRequest)).Body.ServiceOrderStatus;
            }
        }
    }
}
