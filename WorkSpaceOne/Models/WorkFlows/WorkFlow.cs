/*
 * Defines the JSON shape of a workflow. WorkFlow carries organization data and a PayLoad whose
 * Steps hold one NameCheck step. NameCheck is a ChoiceV2 step whose Choice pairs If conditions,
 * built from Rules with Criteria, with Then steps that carry an Action and its Parameters. Most
 * members skip null on write, so unset ones are left out of the JSON.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace WorkSpaceOne.Models.WorkFlows
{
  public class Action
  {
    [JsonProperty("parameters", NullValueHandling = NullValueHandling.Ignore)]
    public Parameters Parameters { get; set; }

    [JsonProperty("action_type", NullValueHandling = NullValueHandling.Ignore)]
    public string ActionType { get; set; }
  }
  /// <summary>
  /// Pairs a list of conditions with a list of steps; both lists start null and are omitted from
  /// the JSON until set.
  /// </summary>
  public class Choice
  {
    [JsonProperty("if", NullValueHandling = NullValueHandling.Ignore)]
    public List<If> If { get; set; }

    [JsonProperty("then", NullValueHandling = NullValueHandling.Ignore)]
    public List<Then> Then { get; set; }
  }
  /// <summary>
  /// One comparison, made of a property name, an operator and a value, all kept as strings.
  /// </summary>
  public class Criteria
  {
    [JsonProperty("property", NullValueHandling = NullValueHandling.Ignore)]
    public string Property { get; set; }

    [JsonProperty("operator", NullValueHandling = NullValueHandling.Ignore)]
    public string Operator { get; set; }

    [JsonProperty("value", NullValueHandling = NullValueHandling.Ignore)]
    public string Value { get; set; }
  }
  public class If
  {
    [JsonProperty("connecting_operator", NullValueHandling = NullValueHandling.Ignore)]
    public string ConnectingOperator { get; set; }

    [JsonProperty("resource", NullValueHandling = NullValueHandling.Ignore)]
    public string Resource { get; set; }

    /// <summary>
    /// Negation is a non-nullable bool, so NullValueHandling never drops it and false is still
    /// written.
    /// </summary>
    [JsonProperty("negation", NullValueHandling = NullValueHandling.Ignore)]
    public bool Negation { get; set; }

    [JsonProperty("type", NullValueHandling = NullValueHandling.Ignore)]
    public string Type { get; set; }

    [JsonProperty("rules", NullValueHandling = NullValueHandling.Ignore)]
    public List<Rule> Rules { get; set; }
  }
  public class NameCheck
  {
    /// <summary>
    /// Sets fixed defaults so that a new step is an ending ChoiceV2 step named NameCheck, the same
    /// name that PayLoad uses for StartsAt by default.
    /// </summary>
    public NameCheck()
    {
      this.Type = "ChoiceV2";
      this.Comment = "Comment NameCheck";
      this.End = true;
      this.Name = "NameCheck";
      this.Choice = new Choice();
    }

    [JsonProperty("type", NullValueHandling = NullValueHandling.Ignore)]
    public string Type { get; set; }

    [JsonProperty("choice", NullValueHandling = NullValueHandling.Ignore)]
    public Choice Choice { get; set; }

    [JsonProperty("comment", NullValueHandling = NullValueHandling.Ignore)]
    public string Comment { get; set; }

    [JsonProperty("end", NullValueHandling = NullValueHandling.Ignore)]
    public bool End { get; set; }

    [JsonProperty("name", NullValueHandling = NullValueHandling.Ignore)]
    public string Name { get; set; }
  }
  /// <summary>
  /// Identifiers and the version carried by an Action, all sent as strings.
  /// </summary>
  public class Parameters
  {
    [JsonProperty("application_identifier", NullValueHandling = NullValueHandling.Ignore)]
    public string ApplicationIdentifier { get; set; }

    [JsonProperty("application_name", NullValueHandling = NullValueHandling.Ignore)]
    public string ApplicationName { get; set; }

    [JsonProperty("package_identifier", NullValueHandling = NullValueHandling.Ignore)]
    public string PackageIdentifier { get; set; }

    [JsonProperty("version", NullValueHandling = NullValueHandling.Ignore)]
    public string Version { get; set; }

    [JsonProperty("product_code", NullValueHandling = NullValueHandling.Ignore)]
    public string ProductCode { get; set; }
  }

  public class PayLoad
  {
    /// <summary>
    /// Starts at the NameCheck step that Steps creates, and writes an empty comment rather than
    /// leaving the key out.
    /// </summary>
    public PayLoad()
    {
      Steps = new Steps();
      StartsAt = "NameCheck";
      Comment = string.Empty;
    }

    [JsonProperty("comment", NullValueHandling = NullValueHandling.Ignore)]
    public string Comment { get; set; }

    [JsonProperty("starts_at", NullValueHandling = NullValueHandling.Ignore)]
    public string StartsAt { get; set; }

    [JsonProperty("steps", NullValueHandling = NullValueHandling.Ignore)]
    public Steps Steps { get; set; }
  }

  /// <summary>
  /// A single rule inside an If, made of a type, its Criteria and a ConnectingOperator string.
  /// </summary>
  public class Rule
  {
    [JsonProperty("type", NullValueHandling = NullValueHandling.Ignore)]
    public string Type { get; set; }

    [JsonProperty("criteria", NullValueHandling = NullValueHandling.Ignore)]
    public Criteria Criteria { get; set; }

    [JsonProperty("connecting_operator", NullValueHandling = NullValueHandling.Ignore)]
    public string ConnectingOperator { get; set; }
  }

  /// <summary>
  /// With default Json.NET settings, NameCheck is written under its property name, the same string
  /// as the step's Name and the StartsAt default.
  /// </summary>
  public class Steps
  {
    public Steps()
    {
      NameCheck = new NameCheck();
    }
    public NameCheck NameCheck { get; set; }
  }
  /// <summary>
  /// One entry in a Choice's Then list; End is a bool, so it is always written.
  /// </summary>
  public class Then
  {
    [JsonProperty("type", NullValueHandling = NullValueHandling.Ignore)]
    public string Type { get; set; }

    [JsonProperty("action", NullValueHandling = NullValueHandling.Ignore)]
    public Action Action { get; set; }

    [JsonProperty("comment", NullValueHandling = NullValueHandling.Ignore)]
    public string Comment { get; set; }

    [JsonProperty("end", NullValueHandling = NullValueHandling.Ignore)]
    public bool End { get; set; }

    [JsonProperty("name", NullValueHandling = NullValueHandling.Ignore)]
    public string Name { get; set; }
  }
  /// <summary>
  /// OrganizationGroupUuid is Required.Always, so Json.NET throws when it is null or missing,
  /// whether serializing or deserializing.
  /// </summary>
  public class WorkFlow
  {
    [JsonProperty("name", NullValueHandling = NullValueHandling.Ignore)]
    public string Name { get; set; }

    [JsonProperty("description", NullValueHandling = NullValueHandling.Ignore)]
    public string Description { get; set; }

    [JsonProperty("organization_group_uuid", Required = Required.Always)]
    public string OrganizationGroupUuid { get; set; }

    [JsonProperty("applicability_rules", NullValueHandling = NullValueHandling.Ignore)]
    public string ApplicabilityRules { get; set; }

    [JsonProperty("payload", NullValueHandling = NullValueHandling.Ignore)]
    public PayLoad Payload { get; set; }

    [JsonProperty("type", NullValueHandling = NullValueHandling.Ignore)]
    public string Type { get; set; }

    [JsonProperty("device_type", NullValueHandling = NullValueHandling.Ignore)]
    public string DeviceType { get; set; }
  }
}
