/*
 * The gender of a person in a birth profile; the chart uses it for the 中宮傾斜 substitute palace.
 */
namespace FortuneKit.Domain;

public enum Gender
{
    Male,
    Female,
    Unknown
}
