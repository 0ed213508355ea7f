using System;
using UnityEngine;

/// <summary>
/// Класс для отслеживания выполнения одного корутина. Автоматически сбрасывает флаг running при выбросе исключения
/// </summary>
public class IgRunningCoroutine
{
    /// <summary>
    /// Флаг выполнения
    /// </summary>
    protected bool running = false;

    /// <summary>
    /// Возвращает состояние блокировки, по Dispose которого флаг running сбросится в начальное положение false
    /// </summary>
    /// <returns></returns>
    public LockState Lock()
    {
        return new LockState(this);
    }

    /// <summary>
    /// Возвращает YieldInstruction, ждущий пока не сбросится флаг running
    /// </summary>
    /// <returns></returns>
    public CoroutineReturn Wait()
    {
        return new WaitState(this);
    }

    /// <summary>
    /// Неявно приводит экземпляр к bool. Возвращает флаг running.
    /// </summary>
    public static implicit operator bool(IgRunningCoroutine v) { return v.running; }

    public class LockState : IDisposable
    {
        IgRunningCoroutine state;

        public LockState(IgRunningCoroutine state)
        {
            this.state = state;

            if (state.running)
                Debug.LogError("Enter into already running coroutine");

            state.running = true;
        }

        public void Dispose()
        {
#if UNITY_EDITOR
            if (IgApp.isQuitting)
                Debug.LogError("Suspend coroutine");
#endif
            state.running = false;
        }
    }

    class WaitState : CoroutineReturn
    {
        IgRunningCoroutine state;

        public WaitState(IgRunningCoroutine state)
        {
            this.state = state;
        }

        public override bool finished
        {
            get { return !state.running; }
            set { }
        }
    }
}
