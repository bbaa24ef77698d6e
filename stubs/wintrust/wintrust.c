/*
 * Stand-in for Windows' Wintrust.dll, built as libWintrust.so beside Intel.SBA.Security.dll so that
 * Mono's DllImport of "Wintrust.dll" reaches it. It does not verify a signature cryptographically:
 * WinVerifyTrust returns 0 when the file named in the WINTRUST_FILE_INFO is a PE file whose
 * certificate-table directory holds an Authenticode (PKCS#7) signature, else TRUST_E_NOSIGNATURE.
 */
#include <stdint.h>
#include <stdio.h>

#define TRUST_E_NOSIGNATURE 0x800B0100u
#define WTD_CHOICE_FILE 1
#define WIN_CERT_TYPE_PKCS_SIGNED_DATA 2

typedef struct {
    uint32_t cbStruct;
    const char *pcwszFilePath; /* Mono marshals the path as UTF-8 */
    void *hFile;
    void *pgKnownSubject;
} WINTRUST_FILE_INFO;

typedef struct {
    uint32_t cbStruct;
    void *pPolicyCallbackData;
    void *pSIPClientData;
    uint32_t dwUIChoice;
    uint32_t fdwRevocationChecks;
    uint32_t dwUnionChoice;
    WINTRUST_FILE_INFO *pFile;
} WINTRUST_DATA;

static int read_at(FILE *f, long offset, void *buffer, size_t size)
{
    return fseek(f, offset, SEEK_SET) == 0 && fread(buffer, 1, size, f) == size;
}

static int has_signature(FILE *f)
{
    uint32_t peOffset, signature, directoryOffset, count, table[2], certificateLength;
    uint16_t magic, certificateType;

    if (!read_at(f, 0x3C, &peOffset, 4) || !read_at(f, peOffset, &signature, 4) || signature != 0x4550)
        return 0;
    /* The optional header follows the 4-byte signature and the 20-byte COFF header. */
    if (!read_at(f, peOffset + 24, &magic, 2))
        return 0;
    directoryOffset = peOffset + 24 + (magic == 0x20B ? 112 : 96);
    /* Entry 4 of the data directories is the certificate table: a file offset and a size. */
    if (!read_at(f, directoryOffset - 4, &count, 4) || count < 5 || !read_at(f, directoryOffset + 4 * 8, table, 8))
        return 0;
    if (table[0] == 0 || table[1] < 8 || !read_at(f, table[0], &certificateLength, 4) || !read_at(f, table[0] + 6, &certificateType, 2))
        return 0;
    return certificateLength > 8 && certificateType == WIN_CERT_TYPE_PKCS_SIGNED_DATA;
}

uint32_t WinVerifyTrust(void *hWnd, void *pgActionID, WINTRUST_DATA *pWVTData)
{
    FILE *f;
    int signedFile;

    if (pWVTData == NULL || pWVTData->dwUnionChoice != WTD_CHOICE_FILE || pWVTData->pFile == NULL || pWVTData->pFile->pcwszFilePath == NULL)
        return TRUST_E_NOSIGNATURE;
    f = fopen(pWVTData->pFile->pcwszFilePath, "rb");
    if (f == NULL)
        return TRUST_E_NOSIGNATURE;
    signedFile = has_signature(f);
    fclose(f);
    return signedFile ? 0 : TRUST_E_NOSIGNATURE;
}
