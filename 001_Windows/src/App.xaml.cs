using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;

using norveRio;
using BelvoVex.Models;
using BelvoVex.Utils;
using BelvoVex.Windows;

namespace BelvoVex;

/// <summary>
/// Interaction logic for App.xaml
/// </summary>
public partial class App : Application
{
  private const string _activateEventName = @"Local\BelvoVex.Activate";

  /// <summary>앱이 떠 있는 동안 붙잡는 named mutex. 해제되지 않도록 참조를 유지한다.</summary>
  private static Mutex? _instanceMutex;

  /// <summary>두 번째 실행이 신호를 보내는 named event.</summary>
  private static EventWaitHandle? _activateEvent;

  /// <summary>활성화 신호 대기 핸들.</summary>
  private static RegisteredWaitHandle? _activateWait;

  /// <summary>번역 키가 없으면 한국어 문구로 대신한다.</summary>
  private static string startupText( string key, string korean )
  {
    string text = L.i [ key ];

    return text == key ? korean : text;
  }

  /// <summary>앱 시작 처리.</summary>
  protected override void OnStartup(StartupEventArgs e)
  {
    base.OnStartup(e);

    // 재시작으로 띄운 실행인지 여부.
    bool restarted = e.Args.Any(i => string.Equals(i, _restartedArgument, StringComparison.OrdinalIgnoreCase));

    if ( restarted )
    {
      waitForPreviousExit( e.Args );
    }

    // 첫 인스턴스가 물고 있는 named mutex 로 단일 실행을 확정한다.
    // 재시작 직후엔 옛 인스턴스가 잠시 물고 있을 수 있어 넉넉히 기다린다.
    if (!tryTakeSingleInstance(restarted ? _restartMutexWaitMs : 0))
    {
      // 이미 떠 있는 인스턴스에 창을 올리라고 알리고 조용히 끝낸다.
      if ( !restarted && trySignalFirstInstance( ) )
      {
        Shutdown( );
        return;
      }

      string language = Global.peekLanguage( );
      L.i.load( string.IsNullOrEmpty( language ) ? "vi-vn" : language );

      MessageBox.Show(
          restarted
              ? startupText( "App_AlreadyRunningRestarted", "앞서 실행 중이던 LANRENOR Counter가 아직 닫히지 않았습니다.\n\n작업 관리자에서 LANRENOR Counter를 끝낸 뒤 다시 실행해 주세요." )
              : startupText( "App_AlreadyRunning", "LANRENOR Counter가 이미 실행 중입니다.\n\n작업 표시줄 오른쪽 트레이 아이콘에서 창을 열 수 있습니다.\n아이콘이 보이지 않으면 숨겨진 아이콘 표시(∧)를 눌러 보세요." ),
          "BelvoVex",
          MessageBoxButton.OK,
          MessageBoxImage.Information );

      Shutdown( );
      return;
    }

    // 모든 창이 로드될 때 레이아웃 반올림과 문화권을 적용한다.
    EventManager.RegisterClassHandler(
        typeof(Window), FrameworkElement.LoadedEvent,
        new RoutedEventHandler((sender, _) =>
        {
          Window w = (Window)sender;

          w.UseLayoutRounding = true;
          LanguageSwitch.applyCulture(w);
        })
    );

    // Enter·Esc 를 꾹 누르고 있을 때 생기는 자동 반복 입력은 막는다.
    // 첫 누름은 그대로 흘려보낸다.
    EventManager.RegisterClassHandler(
        typeof(Window), Keyboard.PreviewKeyDownEvent,
        new KeyEventHandler((_, ev) =>
        {
          if (!ev.IsRepeat)
          {
            return;
          }

          if (ev.Key == Key.Return || ev.Key == Key.Escape)
          {
            ev.Handled = true;
          }
        })
    );

    ///////////////////////////////////////////////////////
    wUnhandledException.set( );

    wLogger.initialize( "BelvoVex" );
    wLogger.log( "================================================================" );
    wLogger.log( $"BelvoVex {Global.version}" );

    if ( restarted )
    {
      wLogger.log( $"[App] Restarted after a restore." );
    }

    // 두 번째 실행이 보내는 활성화 신호를 기다린다.
    listenForActivation( );

    // 매 실행마다 자동 시작 등록을 현재 경로로 다시 잡는다.
    Utils.Startup.ensureRegistered( );

    Global.loadSettings( );

    L.i.loadDefault( );

    LanguageSwitch.applyThreadCulture( );
    Lanrenor.Localize.translator = ( key, args ) => L.i.f( key, args );

    SystemLogText.verifyFormats( );

    ///////////////////////////////////////////////////////
    Global.initializeDb( );

    // DB 상태 감시를 시작한다.
    DbHealth.start( );

    // 인증되어 있으면 로그인 창, 아니면 키 등록 창.
    Window window = Global.isAuthenticated
        ? new LoginWindow( )
        : new AuthKeyWindow( );

    wLogger.log( $"[App] Startup. authenticated={Global.isAuthenticated}, dbReady={Global.isDbReady}" );

    SystemLog.write( SystemLogAction.AppStarted, texts: new() { ["version"] = Global.version } );

    window.Show( );
  }

  /// <summary>재시작으로 띄운 실행임을 알리는 인수. 뒤에 이전 프로세스 번호가 붙는다.</summary>
  private static readonly string
    _restartedArgument = "--restarted";

  /// <summary>재시작 직후 단일 인스턴스 mutex 를 기다리는 시간(ms).</summary>
  private const int
    _restartMutexWaitMs = 15_000;

  /// <summary>이전 프로세스가 끝나기를 기다리는 시간(ms).</summary>
  private const int
    _previousExitWaitMs = 30_000;

  /// <summary>종료 기록이 저장되기를 기다리는 시간(ms).</summary>
  private const int
    _exitRecordWaitMs = 5_000;

  /// <summary>--restarted 다음에 온 프로세스 번호의 프로세스가 끝나기를 기다린다.
  /// </summary>
  private static void waitForPreviousExit( string[] args )
  {
    int index = Array.FindIndex( args, i =>
        string.Equals( i, _restartedArgument, StringComparison.OrdinalIgnoreCase ) );

    if ( index < 0 || ( index + 1 ) >= args.Length )
    {
      return;
    }

    if ( !int.TryParse( args [ ( index + 1 ) ], out int pid ) )
    {
      return;
    }

    try
    {
      using Process process = Process.GetProcessById( pid );
      process.WaitForExit( _previousExitWaitMs );
    }
    catch ( ArgumentException )
    {
      // 이미 종료됨
    }
    catch ( Exception ex )
    {
      wLogger.log( ex, $"[App] Failed to wait for the previous process. (pid={pid})" );
    }
  }

  /// <summary>
  ///   단일 인스턴스 mutex 를 잡아 보고, 성공하면 앱이 끝날 때까지 물고 있는다.
  /// </summary>
  private static bool tryTakeSingleInstance( int waitMs )
  {
    // Global 이름이 안 되면 Local 이름으로 다시 시도한다.
    foreach ( string name in new [] { @"Global\BelvoVex", @"Local\BelvoVex" } )
    {
      try
      {
        Mutex mutex = new( false, name );

        bool acquired;

        try
        {
          acquired = mutex.WaitOne( waitMs );
        }
        catch ( AbandonedMutexException )
        {
          acquired = true;
        }

        if ( !acquired )
        {
          mutex.Dispose( );
          return false;
        }

        _instanceMutex = mutex;

        return true;
      }
      catch
      {
        continue;
      }
    }

    // mutex 자체를 만들지 못하면 실행을 막지 않는다
    return true;
  }

  /// <summary>
  ///   이미 떠 있는 인스턴스에 활성화 신호를 보낸다.
  ///   신호를 보냈으면 참.
  /// </summary>
  private static bool trySignalFirstInstance( )
  {
    try
    {
      if ( !EventWaitHandle.TryOpenExisting( _activateEventName, out EventWaitHandle? activateEvent ) )
      {
        return false;
      }

      using ( activateEvent )
      {
        using Process current = Process.GetCurrentProcess( );

        // 첫 인스턴스가 창을 앞으로 가져올 수 있게 허락한다.
        foreach ( Process other in Process.GetProcessesByName( current.ProcessName ) )
        {
          using ( other )
          {
            if ( other.Id != current.Id && other.SessionId == current.SessionId )
            {
              AllowSetForegroundWindow( other.Id );
            }
          }
        }

        activateEvent.Set( );
      }

      return true;
    }
    catch
    {
      return false;
    }
  }

  /// <summary>
  ///   두 번째 실행이 보내는 활성화 신호를 기다린다.
  ///   신호가 오면 UI 스레드에서 창을 앞으로 올린다.
  /// </summary>
  private static void listenForActivation()
  {
    try
    {
      _activateEvent = new EventWaitHandle(false, EventResetMode.AutoReset, _activateEventName);

      _activateWait = ThreadPool.RegisterWaitForSingleObject(
          _activateEvent,
          (_, _) => Current?.Dispatcher.BeginInvoke(activateShellWindow),
          null,
          Timeout.Infinite,
          false
      );
    }
    catch ( Exception ex )
    {
      wLogger.log( ex, "[App] Failed to listen for a second launch." );
    }
  }

  /// <summary>메인 창, 로그인 창, 키 등록 창 순으로 찾아 앞으로 올린다.</summary>
  private static void activateShellWindow()
  {
    static IEnumerable<T> windows<T>() where T : Window
    {
      foreach ( Window w in Current.Windows )
      {
        if ( w is T t )
        {
          yield return t;
        }
      }
    }

    Window? target =
        windows<MainWindow>( ).FirstOrDefault( ) ??
        windows<LoginWindow>( ).FirstOrDefault( ) ??
        (Window?)windows<AuthKeyWindow>( ).FirstOrDefault( );

    if ( target is null )
    {
      wLogger.log( "[App] Ignored a second launch. (no window yet)" );
      return;
    }

    wLogger.log( $"[App] Activated by a second launch. (window={target.GetType( ).Name})" );

    TrayHide.restore( target );
  }

  /// <summary>지정한 프로세스가 창을 앞으로 가져올 수 있게 허락한다.
  /// </summary>
  [DllImport( "user32.dll" )]
  private static extern bool AllowSetForegroundWindow( int processId );

  /// <summary>새 인스턴스를 띄워 앱을 다시 시작한다.
  ///   현재 프로세스 번호를 넘겨 새 인스턴스가 이 프로세스의 종료를 기다리게 한다.
  /// </summary>
  /// <returns>새 인스턴스를 띄웠으면 참, 실패하면 거짓.
  /// </returns>
  public static bool restart()
  {
    string? exePath = Environment.ProcessPath;

    if ( string.IsNullOrEmpty( exePath ))
    {
      wLogger.log( "[App] Failed to resolve the executable path." );
      return false;
    }

    try
    {
      ProcessStartInfo psi = new ( exePath,
          $"{_restartedArgument} {Environment.ProcessId}" )
      {
        UseShellExecute = true,
        WorkingDirectory = AppContext.BaseDirectory,
      };

      Process.Start( psi );

      wLogger.log( "[App] Restarting." );
      return true;
    }
    catch ( Exception ex )
    {
      wLogger.log( ex, "[App] Failed to restart." );
      return false;
    }
  }

  /// <summary>앱 종료 처리. 종료 기록을 남기고 백그라운드 작업을 멈춘다.
  /// </summary>
  protected override void OnExit(ExitEventArgs e)
  {
    wLogger.log("[App] Exiting.");

    // 종료 기록은 스레드 풀에서 쓰고 정해진 시간까지만 기다린다.
    try
    {
      if (!Task.Run(() => SystemLog.writeAndWait(SystemLogAction.AppStopped)).Wait(_exitRecordWaitMs))
      {
        wLogger.log("[SystemLog] Gave up waiting for the exit record.");
      }
    }
    catch (Exception ex)
    {
      wLogger.log (ex, "[SystemLog] Failed to write the exit record.");
    }

    StoreSync.stop();

    BackupJob.stop();
    PurgeJob.stop();
    CounterServiceJob.stop();

    Prirafen.deinitialize();

    base.OnExit(e);

    wLogger.log("----------------------------------------------------------------");
    wLogger.deinitialize();
  }
}
