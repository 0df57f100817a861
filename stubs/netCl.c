/*
 * Stand-in for the maker's native library (netClx64, netClArmX64, netCl), which is not part of
 * this project. It exports the Linux entry points that src/Program.cs imports.
 *
 * cV_*    the licence check of the "tsh" file: this stand-in always refuses (returns 0).
 * unWpr_* fills the kl bytes of k from t and the hl bytes of the IV h and returns 1;
 *         with no IV it returns 0.
 */

static int check(const unsigned char *h, int hs)
{
    (void)h;
    (void)hs;
    return 0;
}

static int unwrap(unsigned char *k, int kl, unsigned char t, const unsigned char *h, int hl)
{
    unsigned int s = 2166136261u ^ t;
    int i;

    if (hl <= 0)
        return 0;
    for (i = 0; i < kl; i++)
    {
        s = (s ^ h[i % hl]) * 16777619u;
        k[i] = (unsigned char)(s >> 24);
    }
    return 1;
}

int cV_l_x64(const unsigned char *h, int hs) { return check(h, hs); }
int unWpr_l_x64(unsigned char *k, int kl, unsigned char t, const unsigned char *h, int hl) { return unwrap(k, kl, t, h, hl); }
int cV_l_arm_x64(const unsigned char *h, int hs) { return check(h, hs); }
int unWpr_l_arm_x64(unsigned char *k, int kl, unsigned char t, const unsigned char *h, int hl) { return unwrap(k, kl, t, h, hl); }
int cV_l(const unsigned char *h, int hs) { return check(h, hs); }
int unWpr_l(unsigned char *k, int kl, unsigned char t, const unsigned char *h, int hl) { return unwrap(k, kl, t, h, hl); }
