/*
 * Static field handles for agreement, customer and service columns, plus a customer-to-agreement
 * relation. Each property is expression-bodied, so every read calls EntityField2.Of again with the
 * entity type and property name.
 */
using CloudDAL.Adapter54.EntityClasses;
using SD.LLBLGen.Pro.ORMSupportClasses;

namespace CloudDAL.Adapter54.HelperClasses
{
    public static class AgreementFields
    {
        public static EntityField2 DateFrom => EntityField2.Of<AgreementEntity>(nameof(AgreementEntity.DateFrom));
        public static EntityField2 DateTo => EntityField2.Of<AgreementEntity>(nameof(AgreementEntity.DateTo));
    }

    public static class CustomerFields
    {
        public static EntityField2 CustomerId => EntityField2.Of<CustomerEntity>(nameof(CustomerEntity.CustomerId));
    }

    public static class ServiceFields
    {
        public static EntityField2 Type => EntityField2.Of<ServiceEntity>(nameof(ServiceEntity.Type));
    }
}

namespace CloudDAL.Adapter54.RelationClasses
{
    public class CustomerRelations
    {
        /// <summary>
        /// Each read returns a new, default-constructed EntityRelation.
        /// </summary>
        public EntityRelation AgreementEntityUsingCustomerId => new();
    }
}
