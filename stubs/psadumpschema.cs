// Stand-in for the dump agent's schema types that the agent reads: plans and template types.
namespace psadumpschema
{
    /// <summary>
    /// A plan that a domain or reseller subscribes to.
    /// </summary>
    public class Plan
    {
        public string planGuid;
        public bool? is_addon;
    }

    public enum TemplateType
    {
        Reseller,
        Domain,
        Addon
    }
}
