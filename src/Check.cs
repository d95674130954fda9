/*
 * Rejects an int below min, or equal to min when inclusive is false, with
 * ArgumentOutOfRangeException.
 */
namespace Garretor;

public static class Check
{
    public static void RangeMin(string parameterName, int value, int min, bool inclusive)
    {
        if (value < min || (!inclusive && value == min))
        {
            throw new ArgumentOutOfRangeException(parameterName, value, null);
        }
    }
}
