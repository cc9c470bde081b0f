using System;
using System.ComponentModel;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace SelveNor.BrowserController
{
  /// <summary>
  ///   Provides web browser base methods for WebBrowser and WebView2
  /// </summary>
  /// <typeparam name="T">Type if browser</typeparam>
  /// <seealso cref="BrowserController.IBrowserControllerBase" />
  public abstract class BrowserControllerBase<T> : IBrowserControllerBase where T : Control, new()
  {
    /// <summary>
    /// The keys are static and shared by all instances. Each instance has its own handlerList, so
    /// handlers never cross between controllers.
    /// </summary>
    private static readonly object eventKeyBeforeNavigate = new object();
    private static readonly object eventKeyDocumentLoaded = new object();
    /// <summary>
    /// The control is created with the controller through the new() constraint. It is disposed only
    /// by this controller's Dispose.
    /// </summary>
    private readonly T control = new T();
    private readonly EventHandlerList handlerList = new EventHandlerList();

    /// <summary>
    /// Gets the browser.
    /// </summary>
    /// <value>The browser.</value>
    protected T Browser => this.control;

    /// <inheritdoc />
    public Control Control => this.control;

    /// <inheritdoc />
    public virtual bool IsInitialized => true;

    /// <inheritdoc />
    public event EventHandler<BrowserBeforeNavigateEventArgs> BeforeNavigate
    {
      add => this.handlerList.AddHandler(eventKeyBeforeNavigate, value);
      remove => this.handlerList.RemoveHandler(eventKeyBeforeNavigate, value);
    }

    /// <inheritdoc />
    public event EventHandler DocumentLoaded
    {
      add => this.handlerList.AddHandler(eventKeyDocumentLoaded, value);
      remove => this.handlerList.RemoveHandler(eventKeyDocumentLoaded, value);
    }

    /// <summary>
    /// Fires the document loaded.
    /// </summary>
    protected void FireDocumentLoaded()
    {
      Delegate @delegate = this.handlerList[eventKeyDocumentLoaded];
      // DynamicInvoke wraps any exception thrown by a handler in a TargetInvocationException.
      @delegate?.DynamicInvoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Fires the before navigation.
    /// </summary>
    /// <param name="uri">The URI.</param>
    /// <param name="e">The <see cref="System.ComponentModel.CancelEventArgs"/> instance containing the event data.</param>
    /// <exception cref="System.ArgumentNullException">e</exception>
    protected void FireBeforeNavigation(Uri uri, CancelEventArgs e)
    {
      if (e == null)
        throw new ArgumentNullException("e");
      EventHandler<BrowserBeforeNavigateEventArgs> handler = (EventHandler<BrowserBeforeNavigateEventArgs>)this.handlerList[eventKeyBeforeNavigate];
      // With no subscribers, e is left untouched, so a Cancel already set by the caller survives.
      if (handler == null)
        return;
      BrowserBeforeNavigateEventArgs e1 = new BrowserBeforeNavigateEventArgs(uri);
      handler(this, e1);
      // With subscribers, this overwrites e.Cancel. For example, a caller value of true becomes
      // false if no handler cancels.
      e.Cancel = e1.Cancel;
    }

    /// <summary>
    /// Releases the unmanaged resources used by this instance and optionally releases the managed resources.
    /// </summary>
    public void Dispose()
    {
      this.Dispose(true);
      GC.SuppressFinalize(this);
    }

    /// <summary>
    /// Releases unmanaged and - optionally - managed resources.
    /// </summary>
    /// <param name="isDisposing">true to release both managed and unmanaged resources; false to release only unmanaged resources.</param>
    protected virtual void Dispose(bool isDisposing)
    {
      // The finalizer path does nothing, so the control is released only by an explicit Dispose.
      if (!isDisposing)
        return;
      this.Browser.Dispose();
    }

    /// <inheritdoc />
    public virtual Task InitAsync()
    {
      // This base class has nothing to initialise, which matches IsInitialized always returning
      // true.
      return Task.CompletedTask;
    }
  }
}
