/*
 * Draws a debug box above each AI agent that shows the agent's ToString text, but only while
 * AiSettings turns debug info on. Init must run before drawing, because it fetches the agent
 * collection.
 */
using System.Linq;
using LORROTEC.FendeTia.Ai.Services;
using UnityEngine;

namespace LORROTEC.FendeTia.Ai.Units
{
    public class UnitInfoPresenter : IInitializableService
    {
        IUnitAiCollection _unitAiCollection;

        public void Init(IServiceLocator locator)
        {
            _unitAiCollection = locator.FindService<IUnitAiCollection>();
        }

        public void DrawDebugUi()
        {
            if (!AiSettings.Instance.ShowDebugInfo)
                return;
            foreach (var unit in _unitAiCollection.Agents)
                ShowUnitInfo(unit);
        }

        void ShowUnitInfo(IUnitAi unit)
        {
            var text = unit.ToString();
            var strings = text.Split(new[] { System.Environment.NewLine }, System.StringSplitOptions.RemoveEmptyEntries);
            // Box size is estimated as 20 pixels per line and 8 per character of the longest line,
            // so 3 lines of up to 10 characters give 80 by 60.
            var height = strings.Length * 20;
            var width = strings.Select(s => s.Length).Max() * 8;

            Vector2 targetPlace = IgSingletonMonoBehaviour<BrideRia>.instance.mainCamera.WorldToScreenPoint(unit.Unit.Position);
            // Screen y is flipped into GUI coordinates, and the box is raised by its height so its
            // bottom edge sits at the unit.
            var rect = new Rect(targetPlace.x, Screen.height - targetPlace.y - height, width, height);
            GUI.Box(rect, text);
        }
    }
}
