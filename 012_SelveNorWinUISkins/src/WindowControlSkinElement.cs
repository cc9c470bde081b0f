/*
 * Builds the layered base for the Windows Forms skins. WinSkinElement holds the wrapped component,
 * registers itself for disposal as soon as it is constructed, and lets Dispose run once.
 * WinEventsSkinElement keeps handlers in an EventHandlerList and invokes them with errors traced
 * instead of thrown, and WinActionSkinElement exposes a single Action event on top of that.
 * WinControlSkinElement applies enabled, visible and refresh to a control and its children.
 * Subclasses call FireAction from their control's events and override Dispose(bool) to detach
 * those handlers before calling the base.
 */
namespace SelveNor.WinUI.Skins
{
  using System;
  using System.Diagnostics;

  internal abstract class WinEventsSkinElement : WinSkinElement, IDisposable
  {
    private System.ComponentModel.EventHandlerList eventList = new System.ComponentModel.EventHandlerList();

    public WinEventsSkinElement(System.ComponentModel.Component c)
      : base(c)
    {
    }

    protected override void Dispose(bool isDisposing)
    {
      if (isDisposing)
      {
        this.eventList.Dispose();
      }
      base.Dispose(isDisposing);
    }

    #region Action event dispatcher managment
    /// <summary>
    /// Looks up the combined delegate stored under key. When there is one, it builds the args from
    /// argFactory, or passes null, which becomes EventArgs.Empty, then invokes it and returns true.
    /// It returns false when no handler was added or all were removed.
    /// </summary>
    protected bool FireDelegate(object key, Converter<object, EventArgs> argFactory)
    {
      var evt = eventList[key];

      if (evt != null)
      {
        FireDelegate(evt, argFactory == null ? null : argFactory(key));
        return true;
      }

      return false;
    }

    /// <summary>
    /// Invokes late-bound with the element as sender. A handler that throws ends the call at that
    /// point; the exception is traced and never reaches the caller.
    /// </summary>
    protected void FireDelegate(Delegate d, EventArgs args = null)
    {
      ExecuteAndLogError(
        () => d?.DynamicInvoke(new object[] { this, args ?? EventArgs.Empty })
      );
    }

    /// <summary>
    /// Because key is typed object, the null argument resolves to the converter overload, so
    /// handlers receive EventArgs.Empty.
    /// </summary>
    protected void FireDelegate(object key)
    {
      this.FireDelegate(key, null);
    }

    protected void AddHandler(object key, Delegate value)
    {
      ExecuteAndLogError(() => eventList.AddHandler(key, value));
    }

    protected void RemoveHandler(object key, Delegate value)
    {
      ExecuteAndLogError(() => eventList.RemoveHandler(key, value));
    }

    /// <summary>
    /// Catches every exception and writes it to the trace listeners instead of rethrowing.
    /// </summary>
    private static void ExecuteAndLogError(Action action)
    {
      try
      {
        action();
      }
      catch (Exception ex)
      {
        Trace.TraceError(ex.ToString());
      }
    }
    #endregion
  }

  internal class WinControlSkinElement : WinActionSkinElement, IWinControlSkinElement
  {
    /// <summary>
    /// Extra controls that share the main control's enabled, visible and refresh state; null until
    /// SetChildren is called.
    /// </summary>
    private System.Windows.Forms.Control[] children;
    internal System.Windows.Forms.Control c;

    /// <summary>
    /// Replaces the previous set instead of adding to it; calling it with no arguments leaves an
    /// empty array.
    /// </summary>
    public void SetChildren(params System.Windows.Forms.Control[] controls)
    {
      this.children = controls;
    }

    public WinControlSkinElement(System.Windows.Forms.Control c) : base(c)
    {
      this.c = c;
    }

    public override void SetEnabled(bool state)
    {
      // Applies to the main control first, then to each child.
      this.Act((System.Windows.Forms.Control a) => { a.Enabled = state; });
    }

    /// <summary>
    /// Act on the main control and on all children.
    /// </summary>
    private void Act(Action<System.Windows.Forms.Control> a)
    {
      // act on the main
      a(this.c);

      // act on childs if any
      if (this.children != null)
      {
        foreach (var o in this.children)
        {
          a(o);
        }
      }
    }
    #region IWinControlSkinElement Members

    public override void SetVisible(bool state)
    {
      this.Act((System.Windows.Forms.Control a) => { a.Visible = state; });
    }

    /// <summary>
    /// When force is set, Refresh repaints at once; otherwise Invalidate only marks the controls
    /// for a later paint.
    /// </summary>
    public override void Refresh(bool force)
    {
      this.Act((System.Windows.Forms.Control a) =>
      {
        if (force)
        {
          a.Refresh();
        }
        else
        {
          a.Invalidate();
        }
      });
    }
    #endregion
  }

  internal abstract class WinSkinElement : ISkinElement, IDisposable
  {
    /// <summary>
    /// The wrapped component: it supplies Disposed and Site, and Dispose(true) disposes it.
    /// </summary>
    private readonly System.ComponentModel.Component element;
    private bool disposed;
    public abstract void SetEnabled(bool state);
    public abstract void SetVisible(bool state);
    protected internal System.ComponentModel.Component Element
    {
      get
      {
        return this.element;
      }
    }
    public WinSkinElement(System.ComponentModel.Component c)
    {
      this.element = c;
      // Runs in the base constructor, before any subclass field is set, so registration can depend
      // only on the element.
      WindowsFormsSkinFactory.RegisterDispose(this);
    }
    public virtual void Refresh(bool force)
    {
    }

    #region ISkinElement Members
    /// <summary>
    /// Handlers attach directly to the wrapped component, so they run when that component is
    /// disposed.
    /// </summary>
    public event EventHandler Disposed
    {
      add { this.Element.Disposed += value; }
      remove { this.Element.Disposed -= value; }
    }
    public System.ComponentModel.ISite Site
    {
      get
      {
        return this.Element.Site;
      }
      set
      {
        this.Element.Site = value;
      }
    }

    /// <summary>
    /// Last step of the disposal chain: subclasses detach their handlers and then call this, which
    /// disposes the wrapped component.
    /// </summary>
    protected virtual void Dispose(bool isDisposing)
    {
      if (isDisposing)
      {
        this.Element.Dispose();
      }
    }
    #endregion
    /// <summary>
    /// The flag is set before disposing, so a re-entrant call made during disposal, for example
    /// from the component's Disposed event, returns at once.
    /// </summary>
    public void Dispose()
    {
      if (this.disposed == false)
      {
        this.disposed = true;
        this.Dispose(true);
      }
    }

    public bool IsDisposed => this.disposed;
  }

  internal abstract class WinActionSkinElement : WinEventsSkinElement, ISkinAction, IDisposable
  {
    public WinActionSkinElement(System.ComponentModel.Component c)
      : base(c)
    {
    }

    #region ISkinAction Members
    /// <summary>
    /// One key object shared by all instances. Each instance owns its own list, so handlers still
    /// stay with their skin.
    /// </summary>
    static object keyAction = new object();
    public event EventHandler Action
    {
      add { this.AddHandler(keyAction, value); }
      remove { this.RemoveHandler(keyAction, value); }
    }

    /// <summary>
    /// Raises Action with EventArgs.Empty and does nothing when no handler is attached.
    /// </summary>
    public void FireAction()
    {
      this.FireDelegate(keyAction);
    }
    #endregion
  }
}
