/*
 * AESCTR: the service's native AES-CTR library (AESCppCryptor calls it as AESCTR.dll).
 * Initialize takes a 16, 24 or 32 byte key and returns the number of a new cryptor; Encrypt and
 * Decrypt work on any length and each keep their own place in the key stream, which starts at a
 * zero counter block for a new cryptor; Uninitialize frees the cryptor. Built over OpenSSL.
 */
#include <openssl/evp.h>
#include <pthread.h>
#include <stdint.h>

#define MAX_CRYPTORS 256

struct cryptor { EVP_CIPHER_CTX *encrypt, *decrypt; };

static struct cryptor cryptors[MAX_CRYPTORS];
static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;

static EVP_CIPHER_CTX *new_context(const EVP_CIPHER *cipher, const unsigned char *key)
{
    static const unsigned char zero_iv[16];
    EVP_CIPHER_CTX *context = EVP_CIPHER_CTX_new();
    if (context && EVP_EncryptInit_ex(context, cipher, NULL, key, zero_iv) != 1) {
        EVP_CIPHER_CTX_free(context);
        return NULL;
    }
    return context;
}

/* The number of the new cryptor (1 and up), or 0 for a key of another size or no room. */
int Initialize(const unsigned char *key, int size)
{
    const EVP_CIPHER *cipher = size == 16 ? EVP_aes_128_ctr() : size == 24 ? EVP_aes_192_ctr() : size == 32 ? EVP_aes_256_ctr() : NULL;
    int number = 0;
    if (!cipher) return 0;
    pthread_mutex_lock(&lock);
    for (int i = 1; i < MAX_CRYPTORS; i++) {
        if (cryptors[i].encrypt) continue;
        cryptors[i].encrypt = new_context(cipher, key);
        cryptors[i].decrypt = new_context(cipher, key);
        if (cryptors[i].encrypt && cryptors[i].decrypt) {
            number = i;
        } else {
            EVP_CIPHER_CTX_free(cryptors[i].encrypt);
            EVP_CIPHER_CTX_free(cryptors[i].decrypt);
            cryptors[i].encrypt = cryptors[i].decrypt = NULL;
        }
        break;
    }
    pthread_mutex_unlock(&lock);
    return number;
}

int Uninitialize(int number)
{
    if (number <= 0 || number >= MAX_CRYPTORS) return 0;
    pthread_mutex_lock(&lock);
    EVP_CIPHER_CTX_free(cryptors[number].encrypt);
    EVP_CIPHER_CTX_free(cryptors[number].decrypt);
    cryptors[number].encrypt = cryptors[number].decrypt = NULL;
    pthread_mutex_unlock(&lock);
    return 1;
}

static void apply(EVP_CIPHER_CTX *context, unsigned char *output, const unsigned char *input, int length)
{
    int written;
    if (context && length > 0) EVP_EncryptUpdate(context, output, &written, input, length);
}

void Encrypt(int number, unsigned char *ciphertext, int ciphertextOffset, int length, const unsigned char *plaintext, int plaintextOffset)
{
    if (number <= 0 || number >= MAX_CRYPTORS) return;
    apply(cryptors[number].encrypt, ciphertext + ciphertextOffset, plaintext + plaintextOffset, length);
}

void Decrypt(int number, unsigned char *plaintext, int plaintextOffset, int length, const unsigned char *ciphertext, int ciphertextOffset)
{
    if (number <= 0 || number >= MAX_CRYPTORS) return;
    apply(cryptors[number].decrypt, plaintext + plaintextOffset, ciphertext + ciphertextOffset, length);
}
