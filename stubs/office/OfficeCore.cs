// Stand-in: Office's shared core types (namespace Microsoft.Office.Core, office.dll): the ribbon
// interfaces and the command bars of Office 2007. The command bars are an in-memory tree of bars,
// popups and buttons that a host renders; CommandBarButton.Execute clicks a button.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Microsoft.Office.Core
{
    /// <summary>
    /// Implemented by the add-in: gives the ribbon XML for a ribbon id.
    /// </summary>
    public interface IRibbonExtensibility
    {
        string GetCustomUI(string RibbonID);
    }

    /// <summary>
    /// Implemented by the host: the loaded ribbon, handed to the add-in's onLoad callback.
    /// </summary>
    public interface IRibbonUI
    {
        void Invalidate();
    }

    /// <summary>
    /// Implemented by the host: the control a ribbon callback is for.
    /// </summary>
    public interface IRibbonControl
    {
        string Id { get; }

        string Tag { get; }
    }

    public enum MsoBarPosition { msoBarLeft = 0, msoBarTop = 1, msoBarRight = 2, msoBarBottom = 3, msoBarFloating = 4, msoBarMenuBar = 6 }

    public enum MsoControlType { msoControlButton = 1, msoControlPopup = 10 }

    public delegate void _CommandBarButtonEvents_ClickEventHandler(CommandBarButton Ctrl, ref bool CancelDefault);

    /// <summary>
    /// A window's bars; the first is its menu bar.
    /// </summary>
    public class CommandBars : IEnumerable
    {
        private readonly List<CommandBar> bars = new List<CommandBar>();

        public CommandBars()
        {
            ActiveMenuBar = Add("Menu Bar", MsoBarPosition.msoBarMenuBar, true, false);
            ActiveMenuBar.Visible = true;
        }

        public CommandBar ActiveMenuBar { get; private set; }

        public int Count { get { return bars.Count; } }

        /// <summary>
        /// By 1-based position or by name.
        /// </summary>
        public CommandBar this[object Index]
        {
            get { return Index is string ? bars.FirstOrDefault(b => b.Name == (string)Index) : bars[Convert.ToInt32(Index) - 1]; }
        }

        /// <summary>
        /// A new, hidden bar; with MenuBar true it becomes the menu bar.
        /// </summary>
        public CommandBar Add(object Name, object Position, object MenuBar, object Temporary)
        {
            CommandBar bar = new CommandBar(this, Name as string ?? "Custom " + (bars.Count + 1), Position is MsoBarPosition ? (MsoBarPosition)Position : MsoBarPosition.msoBarFloating);
            bars.Add(bar);
            if (MenuBar is bool && (bool)MenuBar)
            {
                ActiveMenuBar = bar;
            }

            return bar;
        }

        public IEnumerator GetEnumerator()
        {
            return bars.GetEnumerator();
        }

        internal void Remove(CommandBar bar)
        {
            bars.Remove(bar);
        }
    }

    public class CommandBar
    {
        private readonly CommandBars owner;

        internal CommandBar(CommandBars owner, string name, MsoBarPosition position)
        {
            this.owner = owner;
            Name = name;
            Position = position;
            Controls = new CommandBarControls();
        }

        public string Name { get; set; }

        public MsoBarPosition Position { get; set; }

        public bool Visible { get; set; }

        public CommandBarControls Controls { get; private set; }

        /// <summary>
        /// The first control of the given type and tag (each left out when Missing), only visible
        /// ones when Visible is true, inside popups too when Recursive is true.
        /// </summary>
        public CommandBarControl FindControl(object Type, object Id, object Tag, object Visible, object Recursive)
        {
            return Controls.Find(Type as MsoControlType?, Tag as string, Visible is bool && (bool)Visible, Recursive is bool && (bool)Recursive);
        }

        public void Delete()
        {
            owner.Remove(this);
        }
    }

    public class CommandBarControls : IEnumerable
    {
        private readonly List<CommandBarControl> controls = new List<CommandBarControl>();

        public int Count { get { return controls.Count; } }

        public CommandBarControl this[object Index] { get { return controls[Convert.ToInt32(Index) - 1]; } }

        /// <summary>
        /// A new button or popup, placed before the 1-based position Before or else last.
        /// </summary>
        public CommandBarControl Add(object Type, object Id, object Parameter, object Before, object Temporary)
        {
            MsoControlType type = Type is MsoControlType ? (MsoControlType)Type : MsoControlType.msoControlButton;
            CommandBarControl control;
            switch (type)
            {
                case MsoControlType.msoControlButton:
                    control = new CommandBarButton(this);
                    break;
                case MsoControlType.msoControlPopup:
                    control = new CommandBarPopup(this);
                    break;
                default:
                    throw new ArgumentException("Controls of type " + type + " are not supported.");
            }

            int before = Before is int ? (int)Before : 0;
            controls.Insert(before >= 1 && before <= controls.Count ? before - 1 : controls.Count, control);
            return control;
        }

        public IEnumerator GetEnumerator()
        {
            return controls.GetEnumerator();
        }

        internal void Remove(CommandBarControl control)
        {
            controls.Remove(control);
        }

        internal CommandBarControl Find(MsoControlType? type, string tag, bool visibleOnly, bool recursive)
        {
            foreach (CommandBarControl control in controls)
            {
                if ((type == null || control.Type == type) && (tag == null || control.Tag == tag) && (!visibleOnly || control.Visible))
                {
                    return control;
                }

                CommandBarPopup popup = control as CommandBarPopup;
                CommandBarControl found = recursive && popup != null ? popup.Controls.Find(type, tag, visibleOnly, true) : null;
                if (found != null)
                {
                    return found;
                }
            }

            return null;
        }
    }

    public abstract class CommandBarControl
    {
        private readonly CommandBarControls owner;

        internal CommandBarControl(CommandBarControls owner, MsoControlType type)
        {
            this.owner = owner;
            Type = type;
            Tag = string.Empty;
            Visible = true;
            Enabled = true;
        }

        public MsoControlType Type { get; private set; }

        public string Caption { get; set; }

        public string Tag { get; set; }

        public string DescriptionText { get; set; }

        public string TooltipText { get; set; }

        public bool Visible { get; set; }

        public bool Enabled { get; set; }

        public bool BeginGroup { get; set; }

        public void Delete()
        {
            owner.Remove(this);
        }
    }

    public class CommandBarPopup : CommandBarControl
    {
        internal CommandBarPopup(CommandBarControls owner)
            : base(owner, MsoControlType.msoControlPopup)
        {
            Controls = new CommandBarControls();
        }

        public CommandBarControls Controls { get; private set; }
    }

    public class CommandBarButton : CommandBarControl
    {
        internal CommandBarButton(CommandBarControls owner)
            : base(owner, MsoControlType.msoControlButton)
        {
        }

        public event _CommandBarButtonEvents_ClickEventHandler Click;

        /// <summary>
        /// Clicks the button: raises Click when the button is enabled.
        /// </summary>
        public void Execute()
        {
            bool cancelDefault = false;
            if (Enabled && Click != null)
            {
                Click(this, ref cancelDefault);
            }
        }
    }
}
