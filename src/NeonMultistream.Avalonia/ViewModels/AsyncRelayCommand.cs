using System.Windows.Input;
namespace NeonMultistream.Avalonia.ViewModels; public sealed class AsyncRelayCommand:ICommand { Func<Task> _execute; bool _running;
 public AsyncRelayCommand(Func<Task> execute){_execute=execute;}
 public event EventHandler? CanExecuteChanged; public bool CanExecute(object? parameter)=>!_running;
 /// <summary>
 /// Only one run at a time: a second Execute while the first is awaiting returns at once, and
 /// CanExecute reports false meanwhile.
 /// </summary>
 public async void Execute(object? parameter){ if(_running)return; _running=true; CanExecuteChanged?.Invoke(this,EventArgs.Empty); try{ await _execute(); } catch(Exception){ /* the actions report their own failures; one that escapes must not end the program */ } finally{ _running=false; CanExecuteChanged?.Invoke(this,EventArgs.Empty);} } }
