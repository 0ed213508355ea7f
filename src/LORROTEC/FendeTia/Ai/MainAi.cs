/*
 * Runs the AI side's turn one action at a time across frames. Init resolves the services and
 * subscribes to game events, and Dispose unsubscribes. OnNextTurn opens or closes the AI turn.
 * While the turn is open, Update keeps the current action running until it is finished. It then
 * waits for the world to become idle and runs any deferred unit action. After that it asks the
 * unit collection for the next action, which is preceded by a camera action unless turbo mode is
 * on. The turn ends through NotifyAiTurnCompleted when no action is available or an exception is
 * caught, and game events mark squads and perceptions for refresh.
 */
using System;
using LORROTEC.FendeTia.AI;
using LORROTEC.FendeTia.AI.Units;
using LORROTEC.FendeTia.Ai.Actions;
using LORROTEC.FendeTia.Ai.Services;
using LORROTEC.FendeTia.Ai.Squad;
using LORROTEC.FendeTia.Ai.Units;
using UnityEngine;

namespace LORROTEC.FendeTia.Ai
{
    [SaveGameSerialize]
    public class MainAi : IDisposable, IInitializableService, IServiceCreator
    {
        [DoNotSerialize]
        private ILogger _logger;
        [DoNotSerialize]
        private IUnitAiCollection _agentCollection;
        [DoNotSerialize]
        private ISquadCollection _squadCollection;
        /// <summary>
        /// Action being driven by Update. Null makes the next idle frame choose a new one.
        /// </summary>
        [Serialize]
        private IAiAction _currentAction;
        /// <summary>
        /// Set whenever a unit action is started. The finished-action log below is skipped for it,
        /// and the flag is cleared on the following selection pass.
        /// </summary>
        [Serialize]
        private bool _isServiceAction;
        /// <summary>
        /// Unit action held back while the camera action created for it runs. It is started only
        /// once the world is idle.
        /// </summary>
        [Serialize]
        private IAiAction _waitAction;
        [DoNotSerialize]
        private IAttackRegistry _attackRegistry;
        [DoNotSerialize]
        private ActionFactory _actionFactory;
        /// <summary>
        /// Update does more than refresh the unit collection only while this is true. OnNextTurn
        /// sets it and NotifyAiTurnCompleted clears it.
        /// </summary>
        [Serialize]
        private bool _myTurnInProgress = false;
        private IUnitAi _lastUnit;
        /// <summary>
        /// Frames since the last OnNextTurn. It serves as the runaway-turn limit and as the
        /// duration in the completion log.
        /// </summary>
        [DoNotSerialize]
        private int _frameCounter;

        [DoNotSerialize]
        public event Action AiTurnCompleted;

        /// <summary>
        /// Must run before Update, because every service field is null until then. FindService
        /// throws if a service is not registered.
        /// </summary>
        public void Init(IServiceLocator locator)
        {
            _logger = locator.FindService<ILogger>();
            _agentCollection = locator.FindService<IUnitAiCollection>();
            _squadCollection = locator.FindService<ISquadCollection>();
            _attackRegistry = locator.FindService<IAttackRegistry>();
            _actionFactory = locator.FindService<ActionFactory>();

            BrideRiaEvent.AddHandler(OnGameEvent);
            BrideRia.i.ChangeWorldEvent += OnChangeWorld;
        }

        public void Dispose()
        {
            BrideRiaEvent.RmHandler(OnGameEvent);
            // BrideRia.i is touched only when an instance exists, so teardown order does not
            // matter here.
            if (BrideRia.isInstantiated)
                BrideRia.i.ChangeWorldEvent -= OnChangeWorld;
        }

        public void Update()
        {
            _frameCounter++;

            // Outside the AI turn, units still refresh but no action is chosen or run.
            if (!_myTurnInProgress)
            {
                _agentCollection.Update();
                return;
            }

            try
            {
                // After 10000 Update calls in one AI turn, the throw goes to the catch below,
                // which ends the turn.
                if (_frameCounter >= 10000)
                    throw new AiException("Very long AI turn. Interrupting...");

                _agentCollection.Update();
                // Gets the unit of the last chosen action, or null right after OnNextTurn.
                _squadCollection.Update(_lastUnit?.Unit);

                // A running action keeps control, and nothing below is evaluated on that frame.
                if (_currentAction != null && _currentAction.IsAvaliableAction && !_currentAction.Finished)
                {
                    _currentAction.Update();
                    return;
                }

                // текущее дейсвтие закончено или доступных действий больше нет. Ищем следующее.

                if(_currentAction != null && !_isServiceAction)
                {
                    if(_currentAction.Unit != null)
                    {
                        _logger.Debug($"Action \"{_currentAction.GetType().Name}\" finished (Unit: #{_currentAction.Unit.Id})");
                    }
                    else
                    {
                        _logger.Debug($"Group action \"{_currentAction.GetType().Name}\" finished");
                    }
                }

                _isServiceAction = false;

                // Selection waits for the world to be idle. Nulling a finished action stops its
                // finish message from repeating on every waiting frame.
                if (!BrideRia.i.IsIdle())
                {
                    if (_currentAction != null && _currentAction.Finished)
                        _currentAction = null;

                    return; // что-то еще в процессе выполнения
                }

                // The deferred unit action starts here: the camera action has ended and the world
                // is idle. Execute and its first Update happen on the same frame.
                if (_waitAction != null)
                {
                    _currentAction = _waitAction;
                    _waitAction = null;
                    _currentAction.Execute();
                    _currentAction.Update();
                    return;
                }

                // While attackers are pending, the action is dropped and selection is retried on
                // the next frame.
                if (BrideRia.i.HasAttackers())
                {
                    _logger.Debug("HasAttackers() returned true. Drop current action");
                    _currentAction = null;
                    return;
                }

                IUnitAi prevLastUnit = _lastUnit;

                // GetNextAction may replace _lastUnit through ref. A change of unit asks the
                // squads to recompute.
                _currentAction = _agentCollection.GetNextAction(ref _lastUnit);
                if (_lastUnit != prevLastUnit)
                {
                    _squadCollection.NeedUpdate();
                }

                // A null or unavailable action ends the AI turn.
                if (_currentAction == null || !_currentAction.IsAvaliableAction)
                {
                    _logger.Debug("No available actions for AI controlled units!");
                    NotifyAiTurnCompleted();
                    return;
                }

                // Example outside turbo mode: the chosen move is stored in _waitAction and a
                // camera action on its unit runs now. The move starts once the camera action is
                // finished and the world is idle.
                if (_currentAction.Unit != null)
                {
                    if (!IgCombat.i.turboMode)
                    {
                        _waitAction = _currentAction;
                        _currentAction = _actionFactory.CreateCameraOnUnitAction(_waitAction.Unit);
                    }
                    _currentAction.Execute();
                    _isServiceAction = true;
                }
                else
                {
                    _currentAction.Execute();
                    _isServiceAction = false;
                }

                _currentAction.Update();
            }
            catch (Exception e)
            {
                // Any exception clears all action state and ends the turn, so play returns to the
                // other side instead of staying stuck.
                _logger.Warn("Handled exception in MainAi.Update(): " + e);
                _currentAction = null;
                _waitAction = null;
                _isServiceAction = false;

                NotifyAiTurnCompleted();
            }
        }

        /// <summary>
        /// Called for every side's turn. Only the side equal to AiSettings.Instance.AiTeam opens
        /// the AI turn.
        /// </summary>
        public void OnNextTurn(IgUnit.Side side)
        {
            _myTurnInProgress = side == AiSettings.Instance.AiTeam;

            _logger.Debug(_myTurnInProgress ? "********* AI TURN *********" : "******* HUMAN TURN ********");

            if (_myTurnInProgress)
            {
                _agentCollection.OnNewTurn();
            }

            // Reset on every call, whichever side gets the turn.
            _frameCounter = 0;
            _lastUnit = null;
        }

        public void OnDeserialized(IServiceLocator locator)
        {
            _agentCollection.OnDeserialized(locator);
            _squadCollection.OnDeserialized(locator);
        }

        private void NotifyAiTurnCompleted()
        {
            // Subscribers are invoked while _myTurnInProgress is still true. The flag is cleared
            // only after they return.
            _logger.Debug($"Ai turn completed. Duration: {_frameCounter} frames");
            AiTurnCompleted?.Invoke();
            _myTurnInProgress = false;
        }

        public void DrawGizmos()
        {
            _agentCollection.DrawGizmos();

            if(_currentAction != null)
                _currentAction.DrawGizmos();

            _attackRegistry.DrawGizmos();
        }

        public void OnRemoveUnit(IgUnit unit)
        {
            // Forgets the last unit if its game unit is removed, so squad updates and the next
            // selection do not refer to it.
            if (_lastUnit != null && _lastUnit.Unit.IgUnit == unit)
                _lastUnit = null;
        }

        private void OnGameEvent(BrideRiaEvent _ev)
        {
            // These event types count as a world change. Any other event is ignored.
            if (_ev is BrideRiaEvent.StartTurn ||
                _ev is BrideRiaEvent.Death ||
                _ev is BrideRiaEvent.Door ||
                _ev is BrideRiaEvent.MissionStart ||
                _ev is BrideRiaEvent.SkillEffect ||
                _ev is BrideRiaEvent.UnitInCell ||
                _ev is BrideRiaEvent.SkillUse ||
                _ev is BrideRiaEvent.Spawn)
            {
                OnChangeWorld();
            }
        }

        private void OnChangeWorld()
        {
            _squadCollection.NeedUpdate();
            _agentCollection.NeedUpdatePerceptions();
        }
    }
}
