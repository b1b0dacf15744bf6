/*
 * Turns an array of agent type enum values into one HTML string of Font Awesome icon tags, each
 * with a tooltip title and a shared bordered style. Each value maps through a switch to its own
 * tag. Values without a mapping are dropped, and the kept tags are sorted by their text and joined
 * with single spaces.
 */
using BRIBERIX.Core.Models;
using System;
using System.Collections.Generic;

namespace BRIBERIX.Core.Helper.Agent;

public static class AgentTypeIconHelper {

   public static string GetIconsForAgentTypes(AgentTypesEnum.AgentTypes[] agentTypes) {
      var icons = new List<string>();
      // Inline style attribute shared by every tag, including the null fallback, so changing it
      // restyles all icons.
      var iconStyle = "style='border: 1px solid lightgray; padding: 4px; border-radius: 5px;'";

      // A null array yields the Base icon alone, while an empty array yields an empty string
      // because the loop adds nothing.
      if (agentTypes == null) {
         return $"<i class='fas fa-cog text-primary' aria-hidden='true' title='Base Agent' {iconStyle}></i>";
      }

      foreach (var agentType in agentTypes) {
         // Enum values without a case fall to the default arm and give an empty string, which the
         // check below skips. Duplicates are not removed, so [Scale, Scale] produces the scale tag
         // twice.
         var iconHtml = agentType switch {
            AgentTypesEnum.AgentTypes.Base => $"<i class='fas fa-cog text-primary' aria-hidden='true' title='Base Agent' {iconStyle}></i>",
            AgentTypesEnum.AgentTypes.TagReader => $"<i class='fas fa-tags text-info' aria-hidden='true' title='Tag Reader' {iconStyle}></i>",
            AgentTypesEnum.AgentTypes.CardReader => $"<i class='fas fa-id-card text-warning' aria-hidden='true' title='Card Reader' {iconStyle}></i>",
            AgentTypesEnum.AgentTypes.Camera => $"<i class='fas fa-camera text-danger' aria-hidden='true' title='Camera' {iconStyle}></i>",
            AgentTypesEnum.AgentTypes.AxisCamera => $"<i class='fas fa-video text-danger' aria-hidden='true' title='Axis Camera' {iconStyle}></i>",
            AgentTypesEnum.AgentTypes.Scale => $"<i class='fas fa-balance-scale text-success' aria-hidden='true' title='Scale' {iconStyle}></i>",
            AgentTypesEnum.AgentTypes.NiteOwl => $"<i class='fas fa-truck text-secondary' aria-hidden='true' title='NiteOwl' {iconStyle}></i>",
            AgentTypesEnum.AgentTypes.SapIntegration => $"<i class='fas fa-table text-primary' aria-hidden='true' title='SAP Integration' {iconStyle}></i>",
            AgentTypesEnum.AgentTypes.GenericIntegration => $"<i class='fas fa-info-circle text-info' aria-hidden='true' title='Generic Integration' {iconStyle}></i>",
            AgentTypesEnum.AgentTypes.V200 => $"<i class='fas fa-lightbulb text-warning' aria-hidden='true' title='V200' {iconStyle}></i>",
            AgentTypesEnum.AgentTypes.V90 => $"<i class='fas fa-archive text-danger' aria-hidden='true' title='V90' {iconStyle}></i>",
            AgentTypesEnum.AgentTypes.Server => $"<i class='fas fa-server text-primary' aria-hidden='true' title='Server' {iconStyle}></i>",
            AgentTypesEnum.AgentTypes.Workstation => $"<i class='fas fa-desktop text-info' aria-hidden='true' title='Workstation' {iconStyle}></i>",
            AgentTypesEnum.AgentTypes.CreditCard => $"<i class='fas fa-credit-card text-warning' aria-hidden='true' title='Credit Card' {iconStyle}></i>",
            AgentTypesEnum.AgentTypes.Windows => $"<i class='fab fa-windows text-secondary' aria-hidden='true' title='Windows OS' {iconStyle}></i>",
            AgentTypesEnum.AgentTypes.Linux => $"<i class='fab fa-linux text-danger' aria-hidden='true' title='Linux OS' {iconStyle}></i>",
            AgentTypesEnum.AgentTypes.GasSensor => $"<i class='fas fa-mask-ventilator text-primary' aria-hidden='true' title='Gas Sensor' {iconStyle}></i>",
            AgentTypesEnum.AgentTypes.Android => $"<i class='fab fa-android text-success' aria-hidden='true' title='Android Device' {iconStyle}></i>",
            _ => string.Empty
         };

         if (!string.IsNullOrEmpty(iconHtml)) {
            icons.Add(iconHtml);
         }
      }

      // Order follows the tags' text, not the input order. For [Scale, Windows] the Windows tag
      // ("fab ...") comes before the Scale tag ("fas ...") because "fab" sorts before "fas".
      icons.Sort();

      return string.Join(" ", icons);
   }

}
