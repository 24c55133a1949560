/*
 * Ranks exception types from 1 (error) to 3 (debug); 0 matches none of them.
 */
namespace LorveNo.Domain.Models
{
public enum TypeExceptionEnum
    {
        ERROR = 1,
        WARN = 2,
        DEBUG = 3
    } 
}
