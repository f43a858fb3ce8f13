// Stand-in: Outlook as the add-in's host (Outlook.exe with the Office add-in runtime's loader and
// Office's ribbon engine). AddInHost loads the add-in as the runtime does and drives its ribbon as
// Office does, by the callback names in the add-in's customUI XML; Program.cs shows the windows.
// Tests use it too: new AddInHost(storeFile, version), Start(), CustomUI(ribbonId), IsVisible,
// Press(ribbonId, id), GetContent, Invalidated, Quit().
using System;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Xml.Linq;
using Microsoft.Office.Core;
using Microsoft.Office.Tools;
using Microsoft.Office.Tools.Outlook;
using Microsoft.VisualStudio.Tools.Applications.Runtime;
using Outlook = Microsoft.Office.Interop.Outlook;

namespace OutlookHost
{
    public class AddInHost : IRibbonUI
    {
        public const string Explorer = "Microsoft.Outlook.Explorer", Read = "Microsoft.Outlook.Mail.Read", Compose = "Microsoft.Outlook.Mail.Compose";

        private readonly System.Collections.Generic.Dictionary<string, XElement> customUI = new System.Collections.Generic.Dictionary<string, XElement>();

        /// <param name="storeFile">the item store file (see ItemStore.cs)</param>
        /// <param name="version">the version Outlook reports: 16.0 shows the ribbon, 12.x the command bars</param>
        public AddInHost(string storeFile, string version)
        {
            Application = new Outlook.Application(storeFile, version);
        }

        public Outlook.Application Application { get; private set; }

        public AddInBase AddIn { get; private set; }

        /// <summary>
        /// Raised by the add-in's IRibbonUI.Invalidate (on the add-in's thread): the windows ask
        /// getVisible again.
        /// </summary>
        public event Action Invalidated;

        /// <summary>
        /// Loads the add-in assembly from the host's folder and starts its startup class, as the
        /// runtime does: the constructor with the Factory, then Initialize, InitializeDataBindings,
        /// the ribbon request and FinishInitialization (Startup).
        /// </summary>
        public void Start()
        {
            Assembly assembly = Assembly.Load("Norroro MS Outlook Extension");
            Type type = assembly.GetTypes().First(t => t.IsDefined(typeof(StartupObjectAttribute), false));
            AddIn = (AddInBase)Activator.CreateInstance(type, new Factory(Application), null);
            AddIn.Load();
        }

        /// <summary>
        /// Raises Quit, shuts the add-in down (OnShutdown, Shutdown) and saves the store.
        /// </summary>
        public void Quit()
        {
            Application.Quit();
            AddIn.Unload();
            Application.Save();
        }

        public void Invalidate()
        {
            Action handler = Invalidated;
            if (handler != null)
            {
                handler();
            }
        }

        /// <summary>
        /// The add-in's customUI for a ribbon id, or null when it gives none; its onLoad callback
        /// gets this host as the IRibbonUI on the first request.
        /// </summary>
        public XElement CustomUI(string ribbonId)
        {
            XElement ui;
            if (!customUI.TryGetValue(ribbonId, out ui))
            {
                string xml = AddIn.RibbonExtensibility == null ? null : AddIn.RibbonExtensibility.GetCustomUI(ribbonId);
                ui = customUI[ribbonId] = string.IsNullOrEmpty(xml) ? null : XElement.Parse(xml);
                if (ui != null && ui.Attribute("onLoad") != null)
                {
                    Call((string)ui.Attribute("onLoad"), this);
                }
            }

            return ui;
        }

        /// <summary>
        /// A control of a ribbon (or of a menu's content) by id.
        /// </summary>
        public static XElement Find(XElement ui, string id)
        {
            return ui.Descendants().FirstOrDefault(e => (string)e.Attribute("id") == id);
        }

        /// <summary>
        /// getVisible, else the visible attribute, else true.
        /// </summary>
        public bool IsVisible(XElement control)
        {
            string callback = (string)control.Attribute("getVisible");
            return callback != null ? (bool)Call(callback, new RibbonControl(control)) : (string)control.Attribute("visible") != "false";
        }

        /// <summary>
        /// getImage, else the image attribute through the customUI's loadImage; null when neither.
        /// </summary>
        public Image GetImage(XElement control)
        {
            string callback = (string)control.Attribute("getImage");
            string loadImage = (string)control.AncestorsAndSelf().Last().Attribute("loadImage");
            if (callback != null)
            {
                return (Image)Call(callback, new RibbonControl(control));
            }

            return loadImage != null && control.Attribute("image") != null ? (Image)Call(loadImage, (string)control.Attribute("image")) : null;
        }

        /// <summary>
        /// A dynamicMenu's getContent: the menu XML it returns.
        /// </summary>
        public XElement GetContent(XElement dynamicMenu)
        {
            return XElement.Parse((string)Call((string)dynamicMenu.Attribute("getContent"), new RibbonControl(dynamicMenu)));
        }

        /// <summary>
        /// Clicks a button: its onAction callback.
        /// </summary>
        public void Press(XElement button)
        {
            Call((string)button.Attribute("onAction"), new RibbonControl(button));
        }

        public void Press(string ribbonId, string id)
        {
            Press(Find(CustomUI(ribbonId), id));
        }

        /// <summary>
        /// Calls a callback of the add-in's ribbon object by name, as Office does; an exception of
        /// the callback is thrown as it is.
        /// </summary>
        public object Call(string callback, params object[] args)
        {
            object ribbon = AddIn.RibbonExtensibility;
            try
            {
                return ribbon.GetType().GetMethod(callback).Invoke(ribbon, args);
            }
            catch (TargetInvocationException e)
            {
                ExceptionDispatchInfo.Capture(e.InnerException).Throw();
                throw;
            }
        }

        private class RibbonControl : IRibbonControl
        {
            public RibbonControl(XElement control)
            {
                Id = (string)control.Attribute("id") ?? (string)control.Attribute("idMso");
                Tag = (string)control.Attribute("tag") ?? string.Empty;
            }

            public string Id { get; private set; }

            public string Tag { get; private set; }
        }
    }
}
