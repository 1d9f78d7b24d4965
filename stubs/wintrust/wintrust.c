/* Stands in for Windows' wintrust.dll WinVerifyTrust (the OS trust provider) on Linux: a file is trusted when it
 * carries an Authenticode signature (a PE certificate table, or a signed cabinet's reserved header area as
 * osslsigncode writes it); no chain checking. Otherwise TRUST_E_NOSIGNATURE. */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#define TRUST_E_NOSIGNATURE 0x800B0100u
#define TRUST_E_SUBJECT_FORM_UNKNOWN 0x800B0003u
#define WTD_CHOICE_FILE 1
#define WTD_STATEACTION_CLOSE 2

typedef struct { uint32_t cbStruct; const void *pcwszFilePath; void *hFile; void *pgKnownSubject; } WINTRUST_FILE_INFO;

typedef struct {
	uint32_t cbStruct;
	void *pPolicyCallbackData;
	void *pSIPClientData;
	uint32_t dwUIChoice;
	uint32_t fdwRevocationChecks;
	uint32_t dwUnionChoice;
	WINTRUST_FILE_INFO *pFile;
	uint32_t dwStateAction;
	void *hWVTStateData;
	void *pwszURLReference;
	uint32_t dwProvFlags;
	uint32_t dwUIContext;
} WINTRUST_DATA;

static uint32_t u16(const unsigned char *p) { return p[0] | p[1] << 8; }
static uint32_t u32(const unsigned char *p) { return u16(p) | u16(p + 2) << 16; }

/* The path arrives as UTF-16 (LPWStr) or as UTF-8 (Mono's default string marshalling on Linux). */
static char *path_of(const void *s)
{
	const unsigned char *p = s;
	size_t n = 0;
	char *out;
	if (p[0] == 0 || p[1] != 0)
		return strdup((const char *)p);
	while (p[2 * n] || p[2 * n + 1]) n++;
	out = malloc(n * 3 + 1);
	size_t o = 0;
	for (size_t i = 0; i < n; i++) {
		uint32_t c = u16(p + 2 * i);
		if (c < 0x80) out[o++] = c;
		else if (c < 0x800) { out[o++] = 0xC0 | c >> 6; out[o++] = 0x80 | (c & 0x3F); }
		else { out[o++] = 0xE0 | c >> 12; out[o++] = 0x80 | (c >> 6 & 0x3F); out[o++] = 0x80 | (c & 0x3F); }
	}
	out[o] = 0;
	return out;
}

static int has_signature(const unsigned char *b, long size)
{
	if (size >= 0x40 && b[0] == 'M' && b[1] == 'Z') {
		long pe = u32(b + 0x3C);
		if (pe + 24 + 112 + 5 * 8 > size || memcmp(b + pe, "PE\0\0", 4)) return 0;
		const unsigned char *opt = b + pe + 24;
		long dirs = u16(opt) == 0x20B ? 112 : 96; /* PE32+ or PE32 */
		if (u32(opt + dirs - 4) <= 4) return 0;
		long off = u32(opt + dirs + 4 * 8), len = u32(opt + dirs + 4 * 8 + 4);
		/* WIN_CERTIFICATE: dwLength, wRevision, wCertificateType == WIN_CERT_TYPE_PKCS_SIGNED_DATA */
		return len >= 8 && off + len <= size && u16(b + off + 6) == 2;
	}
	if (size >= 0x34 && !memcmp(b, "MSCF", 4) && (u16(b + 0x1E) & 4) && u16(b + 0x24) >= 12) {
		long off = u32(b + 0x2C), len = u32(b + 0x30);
		return len > 0 && off + len <= size && b[off] == 0x30; /* PKCS#7 SignedData */
	}
	return 0;
}

uint32_t WinVerifyTrust(void *hwnd, void *action, WINTRUST_DATA *data)
{
	if (data->dwStateAction == WTD_STATEACTION_CLOSE) return 0;
	if (data->dwUnionChoice != WTD_CHOICE_FILE || !data->pFile || !data->pFile->pcwszFilePath)
		return TRUST_E_SUBJECT_FORM_UNKNOWN;
	char *path = path_of(data->pFile->pcwszFilePath);
	FILE *f = fopen(path, "rb");
	free(path);
	if (!f) return TRUST_E_NOSIGNATURE;
	fseek(f, 0, SEEK_END);
	long size = ftell(f);
	unsigned char *b = malloc(size > 0 ? size : 1);
	fseek(f, 0, SEEK_SET);
	size = (long)fread(b, 1, size, f);
	fclose(f);
	int ok = has_signature(b, size);
	free(b);
	return ok ? 0 : TRUST_E_NOSIGNATURE;
}
