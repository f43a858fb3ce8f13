/*
 * Declares shared contracts: INode, a container of named string values and child nodes that
 * XmlDomHelper reads from and writes to XML, a toolbar menu interface, and enums for item, button
 * and icon kinds.
 */
namespace EvnoVel
{
    public interface INode
    {
        string GetAttribute(string name);

        /// <summary>
        /// Non-generic enumerators: XmlDomHelper.WriteXml casts each key to string and each child
        /// to INode, and it calls Reset on the key enumerator so that it can scan the keys twice.
        /// </summary>
        System.Collections.IEnumerator GetAttributeKeys();

        void SetAttribute(string name, string value);

        void AppendChild(INode node);

        System.Collections.IEnumerator GetChildren();
    }
    internal interface IToolbar
    {
        #region Methods

        bool LoadMenu();

        bool LoadMenu(bool reloadConfiguration, bool disable);

        void LoadMenu(System.Collections.Generic.IList<Menu> menuItems);

        bool CanMenuItemChangeOnContextSwitch(string key);

        #endregion

        #region Properties

        Menu MenuItem(string name);

        #endregion

    }

    public enum ItemType
    {
        Contact,
        ToDo,
        ServiceCall,
        Appointment,
        Calendar
    } 

    public enum ButtonType
    {
        Button_Yes_No,
        Button_Ok_Cancel
    }

    public enum IconType
    {
        Icon_Info,
        Icon_Error,
        Icon_Warning
    }

}
