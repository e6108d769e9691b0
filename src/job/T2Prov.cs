using System.Linq;
using System.Xml.Serialization;


namespace Lantelin.Cloud.Lib.Job.T2Prov.Services;
public class MobileService : BaseService
{
    [XmlIgnore]
    public readonly string ServiceSpecificationName = "MobileService";

    public MobileService(OrderTypes orderType = OrderTypes.Activate) 
    {
        ServiceOrderType = orderType;
    }

    [XmlIgnore]
    public string MSISDN { get; set; }

    [XmlIgnore]
    public TemplateType HLTTemplarte { get; set; }
    [XmlIgnore]
    public string NUMBERTYPE { get; set; } = "single";

    public enum TemplateType
    {
        Mobile,
        IoT,
    }

    private class TemplateString
    {
        public const string Mobile = "lantelin";
        public const string IoT = "service_provider_data_sms";
    }
    public override DeliverServiceRequest GetRequest
    {
        get
        {
            if (ServiceOrderType == OrderTypes.Activate)
            {
                var si = new ServiceInstance()
                {
                    ServiceSpecificationName = this.ServiceSpecificationName,
                    ServiceCharacteristic = new ServiceInstanceCharacteristic[]
                    {
                        new ServiceInstanceCharacteristic()
                        {
                            Name = "MSISDN",
                            Value = MSISDN,
                        },
                        AddIMSIorICC(),
                        new ServiceInstanceCharacteristic()
                        {
                            Name = "HLRTEMPLATE",
                            Value = HLTTemplarte == TemplateType.IoT
                            ? TemplateString.IoT
                            : TemplateString.Mobile,
                        },
                        new ServiceInstanceCharacteristic()
                        {
                            Name = "MODE",
                            Value = "UPGRADE",
                        },
                        new ServiceInstanceCharacteristic()
                        {
                            Name = "NUMBERTYPE",
                            Value = NUMBERTYPE,
                        }
                    },
                };

                Init(si);
            }
            else
            {
                var si = new ServiceInstance()
                {
                    ServiceSpecificationName = this.ServiceSpecificationName,
                    ServiceCharacteristic = new ServiceInstanceCharacteristic[]
                    {
                        new ServiceInstanceCharacteristic()
                        {
                            Name = "MSISDN",
                            Value = MSISDN,
                        },
                        AddIMSIorICC(),
                        new ServiceInstanceCharacteristic()
                        {
                            Name = "SUSPENSIONMODE",
                            Value = "TEMP",
                        }
                    },
                };

                Init(si);
            }

            return Request;
        }
    }
}
public class NP_RoutingService : BaseService
{
    [XmlIgnore]
    public readonly string ServiceSpecificationName = "NP_Routing";

    public NP_RoutingService(OrderTypes orderType = OrderTypes.Modify)
    {
        if (orderType == OrderTypes.Activate)
        {
            throw new System.Exception("Activate is not supported");
        }
        ServiceOrderType = orderType;
    }

    [XmlIgnore]
    public string MSISDN { get; set; }

    [XmlIgnore]
    public RoutingNumberType RoutingNumber { get; set; }

    public enum RoutingNumberType
    {
        Lantelin,
        Tele2,
    }

    private class RoutingNumberString
    {
        public const string Lantelin = "99753";
        public const string Tele2 = "901";
        public const string Tele2Nokia = "911";
    }
    private string RoutingNumberValue
    {
        get
        {
            return RoutingNumber == RoutingNumberType.Lantelin
                ? RoutingNumberString.Lantelin
                : RoutingNumberString.Tele2Nokia;
        }
    }
    public override DeliverServiceRequest GetRequest
    {
        get
        {
            if (ServiceOrderType == OrderTypes.Modify)
            {
                var si = new ServiceInstance()
                {
                    ServiceSpecificationName = this.ServiceSpecificationName,
                    ServiceCharacteristic = new ServiceInstanceCharacteristic[]
                    {
                        new ServiceInstanceCharacteristic()
                        {
                            Name = "MSISDN",
                            Value = MSISDN,
                        },
                        AddIMSIorICC(),
                        new ServiceInstanceCharacteristic()
                        {
                            Name = "RoutingNumber",
                            Value = RoutingNumberValue,
                        },
                    },
                };

                Init(si);
            }
            else
            {
                var si = new ServiceInstance()
                {
                    ServiceSpecificationName = this.ServiceSpecificationName,
                    ServiceCharacteristic = new ServiceInstanceCharacteristic[]
                    {
                        new ServiceInstanceCharacteristic()
                        {
                            Name = "MSISDN",
                            Value = MSISDN,
                        },
                        AddIMSIorICC(),
                    },
                };

                Init(si);
            }

            return Request;
        }
    }
}
public class RoamingAreaLTEService : BaseService
{
    [XmlIgnore]
    public readonly string ServiceSpecificationName = "RoamingAreaLTE";
    [XmlIgnore]
    public Types.BlockingType Blocking { get; set; } = Types.BlockingType.NoBlock;

    public RoamingAreaLTEService(OrderTypes orderType = OrderTypes.Activate)
    {
        if (orderType == OrderTypes.Modify)
        {
            throw new System.Exception("Modify is not supported");
        }
        ServiceOrderType = orderType;
    }

    [XmlIgnore]
    public string MSISDN { get; set; }

    private class TemplateString
    {
        public const string BlockOutsideEU = "EEA1lte";
        public const string BlockSat = "SATBLOCKlte";
    }
    public override DeliverServiceRequest GetRequest
    {
        get
        {
            if (ServiceOrderType == OrderTypes.Activate && Blocking != Types.BlockingType.NoBlock)
            {
                var roamingArea = new ServiceInstanceCharacteristic()
                {
                    Name = "ROAMINGAREA",
                };

                switch (Blocking)
                {
                    case Types.BlockingType.BlockOutsideEU:
                        roamingArea.Value = TemplateString.BlockOutsideEU;
                        break;
                    case Types.BlockingType.BlockSat:
                        roamingArea.Value = TemplateString.BlockSat;
                        break;
                    default:
                        break;
                }

                var si = new ServiceInstance()
                {
                    ServiceSpecificationName = this.ServiceSpecificationName,
                    ServiceCharacteristic = new ServiceInstanceCharacteristic[]
                    {
                        new ServiceInstanceCharacteristic()
                        {
                            Name = "MSISDN",
                            Value = MSISDN,
                        },
                        AddIMSIorICC(),
                        roamingArea,
                    },
                };

                Init(si);
            }
            else
            {
                var si = new ServiceInstance()
                {
                    ServiceSpecificationName = this.ServiceSpecificationName,
                    ServiceCharacteristic = new ServiceInstanceCharacteristic[]
                    {
                        new ServiceInstanceCharacteristic()
                        {
                            Name = "MSISDN",
                            Value = MSISDN,
                        },
                        AddIMSIorICC(),
                    },
                };

                Init(si);
            }

            return Request;
        }
    }
}
public class RoamingResPSService : BaseService
{
    [XmlIgnore]
    public readonly string ServiceSpecificationName = "RoamingResPS";
    [XmlIgnore]
    public Types.BlockingType Blocking { get; set; } = Types.BlockingType.NoBlock;

    public RoamingResPSService(OrderTypes orderType = OrderTypes.Activate)
    {
        if (orderType == OrderTypes.Modify)
        {
            throw new System.Exception("Modify is not supported");
        }
        ServiceOrderType = orderType;
    }

    [XmlIgnore]
    public string MSISDN { get; set; }

    private class TemplateString
    {
        public const string BlockOutsideEU = "EEA1";
        public const string BlockSat = "SATBLOCK";
    }
    public override DeliverServiceRequest GetRequest
    {
        get
        {
            if (ServiceOrderType == OrderTypes.Activate && Blocking != Types.BlockingType.NoBlock)
            {
                var roamingArea = new ServiceInstanceCharacteristic()
                {
                    Name = "ID",
                };

                switch (Blocking)
                {
                    case Types.BlockingType.BlockOutsideEU:
                        roamingArea.Value = TemplateString.BlockOutsideEU;
                        break;
                    case Types.BlockingType.BlockSat:
                        roamingArea.Value = TemplateString.BlockSat;
                        break;
                    default:
                        break;
                }

                var si = new ServiceInstance()
                {
                    ServiceSpecificationName = this.ServiceSpecificationName,
                    ServiceCharacteristic = new ServiceInstanceCharacteristic[]
                    {
                        new ServiceInstanceCharacteristic()
                        {
                            Name = "MSISDN",
                            Value = MSISDN,
                        },
                        AddIMSIorICC(),
                        roamingArea,
                    },
                };

                Init(si);
            }
            else
            {
                var si = new ServiceInstance()
                {
                    ServiceSpecificationName = this.ServiceSpecificationName,
                    ServiceCharacteristic = new ServiceInstanceCharacteristic[]
                    {
                        new ServiceInstanceCharacteristic()
                        {
                            Name = "MSISDN",
                            Value = MSISDN,
                        },
                        AddIMSIorICC(),
                    },
                };

                Init(si);
            }

            return Request;
        }
    }
}
public class RoamingResService : BaseService
{
    [XmlIgnore]
    public readonly string ServiceSpecificationName = "RoamingRes";

    [XmlIgnore]
    public Types.BlockingType Blocking { get; set; } = Types.BlockingType.NoBlock;

    public RoamingResService(OrderTypes orderType = OrderTypes.Activate)
    {
        if (orderType == OrderTypes.Modify)
        {
            throw new System.Exception("Modify is not supported");
        }
        ServiceOrderType = orderType;
    }

    [XmlIgnore]
    public string MSISDN { get; set; }

    private class TemplateString
    {
        public const string BlockOutsideEU = "EEA1";
        public const string BlockSat = "SATBLOCK";
    }
    public override DeliverServiceRequest GetRequest
    {
        get
        {
            if (ServiceOrderType == OrderTypes.Activate && Blocking != Types.BlockingType.NoBlock)
            {
                var roamingArea = new ServiceInstanceCharacteristic()
                {
                    Name = "ID",
                };

                switch (Blocking)
                {
                    case Types.BlockingType.BlockOutsideEU:
                        roamingArea.Value = TemplateString.BlockOutsideEU;
                        break;
                    case Types.BlockingType.BlockSat:
                        roamingArea.Value = TemplateString.BlockSat;
                        break;
                    default:
                        break;
                }

                var si = new ServiceInstance()
                {
                    ServiceSpecificationName = this.ServiceSpecificationName,
                    ServiceCharacteristic = new ServiceInstanceCharacteristic[]
                    {
                        new ServiceInstanceCharacteristic()
                        {
                            Name = "MSISDN",
                            Value = MSISDN,
                        },
                        AddIMSIorICC(),
                        roamingArea,
                    },
                };

                Init(si);
            }
            else
            {
                var si = new ServiceInstance()
                {
                    ServiceSpecificationName = this.ServiceSpecificationName,
                    ServiceCharacteristic = new ServiceInstanceCharacteristic[]
                    {
                        new ServiceInstanceCharacteristic()
                        {
                            Name = "MSISDN",
                            Value = MSISDN,
                        },
                        AddIMSIorICC(),
                    },
                };

                Init(si);
            }

            return Request;
        }
    }
}

public class SMSService : BaseService
{
    [XmlIgnore]
    public readonly string ServiceSpecificationName = "SMS";
    public SMSService(OrderTypes orderType = OrderTypes.Activate)
    {
        ServiceOrderType = orderType;
    }

    [XmlIgnore]
    public string MSISDN { get; set; }

    public override DeliverServiceRequest GetRequest
    {
        get
        {
            if (ServiceOrderType == OrderTypes.Activate)
            {
                var si = new ServiceInstance()
                {
                    ServiceSpecificationName = this.ServiceSpecificationName,
                    ServiceCharacteristic = new ServiceInstanceCharacteristic[]
                    {
                        new ServiceInstanceCharacteristic()
                        {
                            Name = "MSISDN",
                            Value = MSISDN,
                        },
                        AddIMSIorICC(),
                        new ServiceInstanceCharacteristic()
                        {
                            Name = "SMSIN",
                            Value = "Y"
                        },
                        new ServiceInstanceCharacteristic()
                        {
                            Name = "SMSOUT",
                            Value = "Y"
                        },
                    },
                };

                Init(si);
            }
            else
            {
                var si = new ServiceInstance()
                {
                    ServiceSpecificationName = this.ServiceSpecificationName,
                    ServiceCharacteristic = new ServiceInstanceCharacteristic[]
                    {
                        new ServiceInstanceCharacteristic()
                        {
                            Name = "MSISDN",
                            Value = MSISDN,
                        },
                        AddIMSIorICC(),
                        new ServiceInstanceCharacteristic()
                        {
                            Name = "SMSIN",
                            Value = "N"
                        },
                        new ServiceInstanceCharacteristic()
                        {
                            Name = "SMSOUT",
                            Value = "N"
                        },
                    },
                };

                Init(si);
            }

            return Request;
        }
    }
}
public class VMSService : BaseService
{
    [XmlIgnore]
    public readonly string ServiceSpecificationName = "VMS";
    public VMSService(OrderTypes orderType = OrderTypes.Activate)
    {
        ServiceOrderType = orderType;
    }

    [XmlIgnore]
    public string MSISDN { get; set; }

    [XmlIgnore]
    public string CUSTOMERTYPE { get; } = "Business";
    public override DeliverServiceRequest GetRequest
    {
        get
        {
            if (ServiceOrderType == OrderTypes.Activate)
            {
                var si = new ServiceInstance()
                {
                    ServiceSpecificationName = this.ServiceSpecificationName,
                    ServiceCharacteristic = new ServiceInstanceCharacteristic[]
                    {
                        new ServiceInstanceCharacteristic()
                        {
                            Name = "MSISDN",
                            Value = MSISDN,
                        },
                        AddIMSIorICC(),
                        new ServiceInstanceCharacteristic()
                        {
                            Name = "BILLACCOUNT",
                            Value = MSISDN
                        },
                    },
                };

                Init(si);
            }
            else
            {
                var si = new ServiceInstance()
                {
                    ServiceSpecificationName = this.ServiceSpecificationName,
                    ServiceCharacteristic = new ServiceInstanceCharacteristic[]
                    {
                        new ServiceInstanceCharacteristic()
                        {
                            Name = "MSISDN",
                            Value = MSISDN,
                        },
                        AddIMSIorICC(),
                    },
                };

                Init(si);
            }

            return Request;
        }
    }
}
public class VoLTEService : BaseService
{
    [XmlIgnore]
    public readonly string ServiceSpecificationName = "VoLTE";

    public VoLTEService(OrderTypes orderType = OrderTypes.Activate)
    {
        ServiceOrderType = orderType;
    }

    [XmlIgnore]
    public string MSISDN { get; set; }

    [XmlIgnore]
    public string CUSTOMERTYPE { get; } = "Business";
    public override DeliverServiceRequest GetRequest
    {
        get
        {
            if (ServiceOrderType == OrderTypes.Activate)
            {
                var si = new ServiceInstance()
                {
                    ServiceSpecificationName = this.ServiceSpecificationName,
                    ServiceCharacteristic = (new ServiceInstanceCharacteristic[]
                    {
                        new ServiceInstanceCharacteristic()
                        {
                            Name = "MSISDN",
                            Value = MSISDN,
                        },
                        AddIMSIorICC(),
                        new ServiceInstanceCharacteristic()
                        {
                            Name = "CUSTOMERTYPE",
                            Value = CUSTOMERTYPE
                        },
                    }).AddTemplate(MSISDN),
                };

                Init(si);
            }
            else
            {
                var si = new ServiceInstance()
                {
                    ServiceSpecificationName = this.ServiceSpecificationName,
                    ServiceCharacteristic = new ServiceInstanceCharacteristic[]
                    {
                        new ServiceInstanceCharacteristic()
                        {
                            Name = "MSISDN",
                            Value = MSISDN,
                        },
                        AddIMSIorICC(),
                    },
                };

                Init(si);
            }

            return Request;
        }
    }
}
public static class VoLTEExt
{
    public static ServiceInstanceCharacteristic[] AddTemplate(
        this ServiceInstanceCharacteristic[] sic,
        string MSISDN)
    {
        if (MSISDN.Equals("46700000001") || MSISDN.Equals("46700000002"))
        {
            sic = sic.Append(new ServiceInstanceCharacteristic() { Name = "VOLTETEMPLATE", Value = "volte_nokia" }).ToArray();
        }

        return sic;
    }
}
