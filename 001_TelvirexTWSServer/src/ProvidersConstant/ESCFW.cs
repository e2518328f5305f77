namespace ProvidersConstant
{
    /// <summary>Forwarding types of a CSTA forward list (ForwardListItem.ForwardingType): no answer (all, external, internal),
    /// busy / do not disturb (all, external, internal), immediate (all, external, internal).</summary>
    public enum ESCFW : long
    {
        SCFW_AAR,
        SCFW_AALL_EXT,
        SCFW_AALL_INT,
        SCFW_DND,
        SCFW_DDNDI_EXT,
        SCFW_DDNDI_INT,
        SCFW_ALL,
        SCFW_ALL_EXT,
        SCFW_ALL_INT,
    }
}
