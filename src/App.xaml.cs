using System;
using System.Windows;
using System.Windows.Threading;
using Solsavik.Core;

namespace Solsavik;

public partial class App : Application
{
    protected override void OnStartup(StartupEventArgs e)
    {
        // A theme failure is logged, and startup goes on without it.
        try { Theme.Apply(); }
        catch (Exception ex) { Log.Error("tema", ex); }

        base.OnStartup(e);

        DispatcherUnhandledException += (_, ev) =>
        {
            Log.Error("interface", ev.Exception);
            MessageBox.Show(
                $"Ocorreu um erro inesperado:\n\n{ev.Exception.Message}\n\n" +
                $"Detalhes em solsavik.log ({Config.HomeDir}).",
                "Solsavik", MessageBoxButton.OK, MessageBoxImage.Warning);
            // Marking the error handled keeps the app running after the warning.
            ev.Handled = true;
        };

        AppDomain.CurrentDomain.UnhandledException += (_, ev) =>
        {
            if (ev.ExceptionObject is Exception exception) Log.Error("app", exception);
        };

        System.Threading.Tasks.TaskScheduler.UnobservedTaskException += (_, ev) =>
        {
            Log.Error("tarefa", ev.Exception);
            ev.SetObserved();
        };

        StartUiWatchdog();
    }

    /// <summary>
    /// Deteta travamentos: uma thread de fundo envia um item ao dispatcher e espera resposta.
    /// Se a UI não responder em 4s, regista no solsavik.log. Assim é possível saber, depois de um
    /// "Não responde", se foi uma chamada presa (UIAutomation/rede) ou o programa a processar.
    /// </summary>
    private void StartUiWatchdog()
    {
        var dispatcher = Dispatcher;
        new System.Threading.Thread(() =>
        {
            while (true)
            {
                var tocado = new System.Threading.ManualResetEventSlim();
                // Send priority puts the ping ahead of queued work, so only a blocked UI thread
                // can delay it past 4s.
                dispatcher.BeginInvoke(DispatcherPriority.Send, new Action(tocado.Set));

                if (!tocado.Wait(TimeSpan.FromSeconds(4)))
                {
                    Log.Write("ALERTA: a interface não responde há 4s");
                    // Waits without a timeout, so each hang is logged once, and the recovery
                    // message follows it.
                    tocado.Wait(); // aguarda que a notificação chegue
                    Log.Write("interface voltou a responder");
                }
                // A hang starting just after a ping is noticed after 1.5 + 4 = 5.5s at most.
                System.Threading.Thread.Sleep(1500);
            }
        })
        { IsBackground = true, Name = "Solsavik.Watchdog" }.Start();
    }
}
