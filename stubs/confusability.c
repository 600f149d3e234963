/* Stand-in for the native confusability engine (Confusability.dll), for the tests and the example
   on this machine. It scores phrases by the edit distance between their letters, with letters that
   sound alike written as one symbol; it is not the real engine's model. */
#include <stdint.h>
#include <stdlib.h>
#include <string.h>

/* Letters in one group sound alike and are written as the group's first letter. */
static const char *soundAlike[] = { "bp", "dt", "cgkq", "fv", "sz", "mn" };

static int isLetter(char c)
{
    return (c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z');
}

static char symbolOf(char c)
{
    size_t i;
    if (c >= 'A' && c <= 'Z')
    {
        c = (char)(c - 'A' + 'a');
    }
    for (i = 0; i < sizeof(soundAlike) / sizeof(soundAlike[0]); i++)
    {
        if (strchr(soundAlike[i], c) != NULL)
        {
            return soundAlike[i][0];
        }
    }
    return c;
}

/* A component holds no state: "enu" is the one language, so it only marks a set-up engine. */
void *setup(const char *languageCode)
{
    if (languageCode == NULL || strcmp(languageCode, "enu") != 0)
    {
        return NULL;
    }
    return malloc(1);
}

int getTranscription(void *comp, const char *phrase, char **transcription, size_t *count)
{
    size_t n = 0;
    char *symbols;
    *transcription = NULL;
    *count = 0;
    if (comp == NULL || phrase == NULL)
    {
        return 1;
    }
    symbols = malloc(strlen(phrase) + 1);
    if (symbols == NULL)
    {
        return 2;
    }
    for (; *phrase != '\0'; phrase++)
    {
        if (isLetter(*phrase))
        {
            symbols[n++] = symbolOf(*phrase);
        }
    }
    *transcription = symbols;
    *count = n;
    return 0;
}

int getConfusability(void *comp, const char *a, size_t aCount, const char *b, size_t bCount, uint64_t *confusability)
{
    size_t i, j, longer = aCount > bCount ? aCount : bCount;
    size_t *row;
    *confusability = 0;
    if (comp == NULL)
    {
        return 1;
    }
    if (longer == 0)
    {
        *confusability = 100;
        return 0;
    }
    /* One row of the edit distance table between a and b, filled a line of a at a time. */
    row = malloc((bCount + 1) * sizeof(size_t));
    if (row == NULL)
    {
        return 2;
    }
    for (j = 0; j <= bCount; j++)
    {
        row[j] = j;
    }
    for (i = 1; i <= aCount; i++)
    {
        size_t diagonal = row[0];
        row[0] = i;
        for (j = 1; j <= bCount; j++)
        {
            size_t best = diagonal + (a[i - 1] == b[j - 1] ? 0 : 1);
            if (row[j] + 1 < best)
            {
                best = row[j] + 1;
            }
            if (row[j - 1] + 1 < best)
            {
                best = row[j - 1] + 1;
            }
            diagonal = row[j];
            row[j] = best;
        }
    }
    *confusability = 100 * (uint64_t)(longer - row[bCount]) / longer;
    free(row);
    return 0;
}

int returnTranscription(void *comp, char *transcription)
{
    free(transcription);
    return 0;
}

int cleanup(void *comp)
{
    free(comp);
    return 0;
}

int computeConfusability(void *comp, const char *confuseA, const char *confuseB, uint64_t *confusability)
{
    char *a, *b;
    size_t aCount, bCount;
    int res;
    *confusability = 0;
    res = getTranscription(comp, confuseA, &a, &aCount);
    if (res != 0)
    {
        return res;
    }
    res = getTranscription(comp, confuseB, &b, &bCount);
    if (res == 0)
    {
        res = getConfusability(comp, a, aCount, b, bCount, confusability);
        returnTranscription(comp, b);
    }
    returnTranscription(comp, a);
    return res;
}
