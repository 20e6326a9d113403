/*
 * Jira issue kinds; Task is the default zero value.
 */
namespace BiPortal.Models.DTOs;

public enum JiraIssueType
{
    Task, Story, Bug, Epic
}
