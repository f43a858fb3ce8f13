namespace EvnoVel
{
    /// <summary>
    /// 	Description of ConfigInfo.
    /// </summary>
    public class ConfigInfo : BaseNode
    {
        /// <summary>
        /// constructor
        /// </summary>
        public ConfigInfo()
        {
        }
    }
}
