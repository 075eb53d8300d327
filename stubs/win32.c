/* Stand-in for the Windows libraries crypt32.dll and cryptui.dll, built as libcrypt32.so and
   libcryptui.so: only the three functions that XmlSigning's Win32 class imports. A certificate
   context is a copy of the encoded certificate; the certificate viewer dialog is one line on
   standard output. */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

typedef struct {
	unsigned int length;
	unsigned char data[];
} cert_context;

typedef struct {
	unsigned int dwSize;
	void *hwndParent;
	unsigned int dwFlags;
	const void *szTitle;
	cert_context *pCertContext;
} view_certificate_struct;

void *CertCreateCertificateContext(unsigned int encoding, const unsigned char *encoded, unsigned int length)
{
	cert_context *context;
	if (encoded == NULL || length == 0)
		return NULL;
	context = malloc(sizeof(cert_context) + length);
	if (context == NULL)
		return NULL;
	context->length = length;
	memcpy(context->data, encoded, length);
	return context;
}

int CertFreeCertificateContext(void *context)
{
	free(context);
	return 1;
}

int CryptUIDlgViewCertificate(const view_certificate_struct *info, int *propertiesChanged)
{
	printf("Certificate viewer shown for %u bytes of certificate\n", info->pCertContext->length);
	fflush(stdout);
	return 1;
}
