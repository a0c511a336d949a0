/* Stand-in for a vendor seed & key library (the native DLL/.so a tester loads to compute the
 * security access key from the ECU's seed). Build: gcc -shared -fPIC -o libseedkey.so seedkey.c
 * Key byte i = rotate-left-1(seed[i] ^ 0x5A) + level; the simulated ECUs check the same rule
 * (SeedKeyLibrary.computeKey in UdsEcu.cs). The CCP function uses level 0. */
#include <stddef.h>

typedef enum { KGRE_Ok = 0, KGRE_BufferToSmall = 1, KGRE_SecurityLevelInvalid = 2,
               KGRE_VariantInvalid = 3, KGRE_UnspecifiedError = 4 } VKeyGenResultEx;

static void compute(const unsigned char *seed, unsigned int n, unsigned int level, unsigned char *key)
{
    for (unsigned int i = 0; i < n; i++) {
        unsigned char b = seed[i] ^ 0x5A;
        key[i] = (unsigned char)(((b << 1) | (b >> 7)) + level);
    }
}

VKeyGenResultEx GenerateKeyEx(const unsigned char *seed, unsigned int seedSize, unsigned int level,
                              const char *variant, unsigned char *key, unsigned int maxKeySize,
                              unsigned int *keySize)
{
    (void)variant;
    if (seedSize > maxKeySize)
        return KGRE_BufferToSmall;
    compute(seed, seedSize, level, key);
    *keySize = seedSize;
    return KGRE_Ok;
}

/* ASAP1A CCP interface: returns nonzero on success. */
unsigned int ASAP1A_CCP_ComputeKeyFromSeed(const unsigned char *seed, unsigned short sizeSeed,
                                           unsigned char *key, unsigned short maxSizeKey,
                                           unsigned short *sizeKey)
{
    if (sizeSeed > maxSizeKey)
        return 0;
    compute(seed, sizeSeed, 0, key);
    *sizeKey = sizeSeed;
    return 1;
}
