/*
 * Lists four marketing template kinds, numbered explicitly from 0 to 3.
 */
namespace NorsaRo.API.Models.DTOs;

public enum MarketingTemplateType
{
    General = 0,
    Promotion = 1,
    Warning = 2,
    Activation = 3,
}
